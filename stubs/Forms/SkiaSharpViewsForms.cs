// Stand-in for SkiaSharp.Views.Forms: SKCanvasView paints on a raster SKSurface of its size (scale 1) and keeps the last image.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        private SKImageInfo _info;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKSize CanvasSize => new SKSize((float)Width, (float)Height);

        // The surface of the last paint, so its last image; null if never painted.
        internal SKSurface Surface { get; private set; }

        public void InvalidateSurface()
        {
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            if (Surface == null || _info.Width != (int)Width || _info.Height != (int)Height)
            {
                Surface?.Dispose();
                _info = new SKImageInfo((int)Width, (int)Height);
                Surface = SKSurface.Create(_info);
            }
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(Surface, _info));
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        internal SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}
