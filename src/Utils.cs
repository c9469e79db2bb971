using System;
using System.IO;
using System.Reflection;
using DoDaWord.Common.Model;
using Xamarin.Forms;
using SkiaSharp;

namespace DoDaWord
{
    public class Utils
    {
        #region Variables
        #region Static
        private static SKTypeface SKDoDaWordTypeface;
        #endregion Static
        #endregion Variables

        #region Properties
        #region Static
        #region SKColor
        public static SKColor GoldenColorSK
        {
            get
            {
                return new SKColor(255, 162, 0);
            }
        }

        public static SKColor BlackColorSK
        {
            get
            {
                return new SKColor(0, 0, 0);
            }
        }
          
        #endregion SKColor

        #region Xamarin.Forms.Color
        public static Xamarin.Forms.Color GoldenColor
        {
            get
            {
                return Xamarin.Forms.Color.Orange;
            }
        }

        public static Xamarin.Forms.Color DisabledBtnColor
        {
            get
            {
                return Xamarin.Forms.Color.Gray;
            }
        }

        public static Xamarin.Forms.Color BgColor
        {
            get
            {
                return new Xamarin.Forms.Color(36 / 255.0, 33 / 255.0, 83 / 255.0);
            }
        }

        public static SKColor BgColorSK
        {
            get
            {
                return new SKColor(36, 33, 83);
            }
        }

        public static Xamarin.Forms.Color ColorDarkOrange
        {
            get
            {
                return new Xamarin.Forms.Color(206 / 255.0, 149 / 255.0, 54 / 255.0);
            }
        }

        public static Xamarin.Forms.Color ColorDarkBlue
        {
            get
            {
                return new Xamarin.Forms.Color(44 / 255.0, 82 / 255.0, 136 / 255.0);
            }
        }
        #endregion Xamarin.Forms.Color
        #endregion Static
        #endregion Properties

        #region Functions
        #region Static
        public static bool IsDebug()
        {
            string strDebug = "";
            #if DEBUG
            strDebug = "yes";
            #endif // DEBUG
            return strDebug.Length > 0;
        }

        public static System.IO.Stream GetManifestResourceStream(string resourceName)
        {
            Assembly assembly = Assembly.Load(new AssemblyName("DoDaWord"));
            return assembly.GetManifestResourceStream(resourceName);
        }

        public static SKTypeface GetDoDaWordSKTypeFace()
        {
            if (SKDoDaWordTypeface == null)
            {
                SKDoDaWordTypeface = SKTypeface.FromStream(new SKMemoryStream(
                                Utils.GetManifestResourceBytes("DoDaWord.Fonts.Overlock-Regular.ttf")));
            }
            return SKDoDaWordTypeface;
        }

        public static byte[] GetManifestResourceBytes(string resourceName)
        {
            using Stream stream = Utils.GetManifestResourceStream(resourceName);
            long size = stream.Length;
            byte[] data = new byte[size];
            int itemRead = stream.Read(data, 0, (int)size);
            return data;
        }

        public static bool IsPrinomex()
        {
            bool bResult = false;
            return bResult;
        }

        public static string GetFontAwesomeName()
        {
            string str = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    str = "FontAwesome";
                    break;
                
                case Device.Android:
                    str = "fontawesome-webfont.ttf#FontAwesome";
                    break;

                case Device.UWP:
                    str = "/Assets/fontawesome-webfont.ttf#FontAwesome";
                    break;

                default:
                    break;
            }
            return str;
        }

        public static string GetFontName()
        {
            string str = "";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    str = "Overlock";
                    break;

                case Device.Android:
                    str = "Overlock-Regular.ttf#Overlock";
                    break;

                case Device.UWP:
                    str = "/Assets/Overlock-Regular.ttf#Overlock";
                    break;

                default:
                    break;
            }
            return str;
        }

        #region SkiaSharp
        #region SKColor
        #region Nuances
        #region ColorLightest
        //Main BG
        public static SKColor SkColorLightestViolet
        {
            get
            {
                return new SKColor(208, 203, 239);
            }
        }

        // Green
        public static SKColor SkColorLightestGreen
        {
            get
            {
                return new SKColor(195, 237, 228);
            }
        }

        // Orange
        public static SKColor SkColorLightestOrange
        {
            get
            {
                return new SKColor(255, 238, 210);
            }
        }

        // Blue
        public static SKColor SkColorLightestestBlue
        {
            get
            {
                return new SKColor(216, 232, 254);
            }
        }

        // Bright Blue
        public static SKColor SkColorLightestBlue
        {
            get
            {
                return new SKColor(200, 216, 238);
            }
        }
        #endregion ColorLightest

        #region ColorLight
        #region ColorLight Orange
        // Main frame BG
        // Основной фон фреймов
        public static SKColor SkColorLightOrange
        {
            get
            {
                return new SKColor(255, 223, 171);
            }
        }
        #endregion ColorLight Orange

        #region ColorLight Blue
        public static SKColor SkColorLightBlue
        {
            get
            {
                return new SKColor(149, 176, 213);
            }
        }
        #endregion ColorLight Blue
        #endregion ColorLight

        #region ColorMedium
        // Main BG
        // Основной фон
        public static SKColor SkColorMediumViolet
        {
            get
            {
                return new SKColor(122, 111, 190);
            }
        }

        #region ColorMedium Orange
        // Main frame BG
        // Основной фон фреймов
        public static SKColor SkColorMediumOrange
        {
            get
            {
                return new SKColor(255, 209, 133);
            }
        }
        #endregion ColorMedium Orange

        #region ColorMedium Green
        public static SKColor SkColorMediumGreen
        {
            get
            {
                return new SKColor(94, 180, 161);
            }
        }
        #endregion ColorMedium Green

        #region ColorMedium Blue
        public static SKColor SkColorMediumBlue
        {
            get
            {
                return new SKColor(103, 137, 183);
            }
        }
        #endregion ColorMedium Blue
        #endregion ColorMedium

        #region ColorDarker Orange
        // Main panel frame
        // Основная рамка
        public static SKColor SkColorDarkerOrange
        {
            get
            {
                return new SKColor(237, 182, 92);
            }
        }

        public static SKColor SkColorDarkerBlue
        {
            get
            {
                return new SKColor(69, 105, 156);
            }
        }
        #endregion ColorDarker

        #region ColorDarkest Orange
        // Main frame border
        // Основная рамка фреймов
        public static SKColor SkColorDarkestOrange
        {
            get
            {
                return new SKColor(206, 149, 54);
            }
        }
        #endregion ColorDarkest Orange

        public static SKColor SkColorDarkestBlue
        {
            get
            {
                return new SKColor(44, 82, 136);
            }
        }
        #endregion Nuances
        #endregion SKColor
        #endregion SkiaSharp
        #endregion Static

        #endregion Functions
    #region Class BtnColorInfo
        public static GameMgr.BtnColorInfo MsgBoxBtnInfo
        {
            get
            {
                return new GameMgr.BtnColorInfo()
                {
                    Top = Utils.SkColorLightestBlue,
                    Border = Utils.SkColorLightOrange,
                    Bottom = Utils.SkColorMediumBlue,
                    Text = SKColors.White
                };
            }
        }

        public static GameMgr.BtnColorInfo ConsonantBtnInfo
        {
            get
            {
                return new GameMgr.BtnColorInfo()
                {
                    Top = Utils.SkColorMediumBlue,
                    Border = Utils.SkColorDarkerOrange,
                    Bottom = Utils.SkColorDarkestBlue,
                    Text = SKColors.White
                };
            }
        }

        public static GameMgr.BtnColorInfo VowelBtnInfo
        {
            get
            {
                return new GameMgr.BtnColorInfo()
                {
                    Top = Utils.SkColorMediumBlue,
                    Border = Utils.SkColorDarkerOrange,
                    Bottom = Utils.SkColorDarkestBlue,
                    Text = Utils.SkColorMediumOrange
                };
            }
        }

        public static GameMgr.BtnColorInfo SelectedBtnInfo
        {
            get
            {
                return new GameMgr.BtnColorInfo()
                {
                    Top = Utils.SkColorMediumOrange,
                    Border = Utils.SkColorDarkerOrange,
                    Bottom = Utils.SkColorDarkestOrange,
                    Text = SKColors.White
                };
            }
        }
        #endregion Class BtnColorInfo

        #region Functionss
        #region Static
        internal static Xamarin.Forms.Color SkColorToColor(SKColor skColor)
        {
            Xamarin.Forms.Color fColor = new Xamarin.Forms.Color(skColor.Red / 255.0, skColor.Green / 255.0, skColor.Blue / 255.0);
            return fColor;
        }

        internal static SKSize MeasureText(string str, SKPaint paint)
        {
            String[] strArr = str.Split(new String[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            float height = paint.FontMetrics.Descent - paint.FontMetrics.Ascent;
            float textHeight = strArr.Length * height;
            float textWidth = 0;
            for (int i = 0; i < strArr.Length; i++)
            {
                textWidth = Math.Max(paint.MeasureText(strArr[i]), textWidth);
            }
            return new SKSize(textWidth, textHeight);
        }

        /// <summary>
        /// Высота одного символа
        /// </summary>
        internal static float GetCharHeight(string str /*it is unused in this method*/, SKPaint paint)
        {
            float charHeight = paint.FontMetrics.Descent - paint.FontMetrics.Ascent;
            return charHeight;
        }

        internal static void DrawText(string str, SKCanvas canvas, 
            SKPaint paint, SKRect textRect)
        {
            SKRect fTextRect = new SKRect(
                                    textRect.Left,
                                    textRect.Top,
                                    textRect.Right,
                                    textRect.Bottom);

            SKTextAlign align = paint.TextAlign;
            paint.TextAlign = SKTextAlign.Left;

            String[] strArr = str.Split(new String[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            float height = paint.FontMetrics.Descent - paint.FontMetrics.Ascent;
            for (int i = 0; i < strArr.Length; i++)
            {
                float width = paint.MeasureText(strArr[i]);
                float left = fTextRect.Left + (fTextRect.Width - width) / 2;
                float top = (int)fTextRect.Top + (fTextRect.Height - (height * strArr.Length)) / 2 + (i * height);
                canvas.DrawText(strArr[i], left, top + height - height / 5, paint);
            }

            paint.TextAlign = align;
        }
        #endregion Static
        #endregion Functionss
    }
}
