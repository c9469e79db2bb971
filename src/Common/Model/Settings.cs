/*
 * Stores user preferences and personal bests and persists them as JSON in ./settings.json.
 * FromFile loads the settings or falls back to defaults, and only then subscribes the private
 * handler. That handler rewrites the whole file whenever SettingsChangedSubmitter fires, so
 * instances built any other way do not save themselves. Notifying setters and the Set and Update
 * methods raise the event with the properties that changed, and each raise costs one full file
 * write.
 */
using Newtonsoft.Json;
using Plugin.InAppBilling.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static DoDaWord.Common.Model.Game;
using static DoDaWord.Common.Model.GameMgr;

namespace DoDaWord.Common.Model
{
    public class Settings : DdwObject
    {
        public const int _initialTimesLeftToRate = 6;
        private const string _s_settingsFilepath = "./settings.json";
        public event SettingsChangedSubmitter SettingsChangedSubmitter;

        string _version = "";
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                // The event is raised only on a real change, so assigning the same value writes
                // nothing.
                if (_version != value)
                {
                    _version = value;
                    SettingsChangedSubmitter?.Invoke(this, new PropertyInfo[] { getPropertyInfo<Settings>(x => x.Version) });
                }
            }
        }

        public string Username { get; set; }
        public string Email { get; set; }

        public string Password { get; set; }

        public List<string> Opponents { get; set; }
        public int HighScore { get; set; }

        public int MaxWordScore { get; set; }

        public int MaxLevel { get; set; }

        public int TimesLeftToRate { get; set; }

        public StartLevels StartLevel { get; set; }
        
        public string DictionaryName { get; set; }
        public string ServerUri { get; set; }

        bool _soundIsOn;

        public bool SoundIsOn
        {
            get
            {
                return _soundIsOn;
            }
            set
            {
                if (_soundIsOn != value)
                {
                    _soundIsOn = value;
                    SettingsChangedSubmitter?.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.SoundIsOn) });
                }
            }
        }

        string _pushAddr = "";
        public string PushAddr
        {
            get
            {
                return _pushAddr;
            }
            set
            {
                if (_pushAddr != value)
                {
                    _pushAddr = value;
                    SettingsChangedSubmitter?.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.PushAddr) });
                }
            }
        }
        
        public string DeviceId { get; set; }
        
        bool _instructionsShown;
        public bool InstructionsShown
        {
            get => _instructionsShown;
            set
            {
                if(_instructionsShown != value)
                {
                    _instructionsShown = value;
                    SettingsChangedSubmitter?.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.InstructionsShown) });
                }
            }
        }

        InAppBillingPurchase _premiumVersionPurchase;
        public InAppBillingPurchase PremiumVersionPurchase
        {
            get => _premiumVersionPurchase;
            set
            {
                    // Unlike the other notifying setters, this one raises the event on every
                    // assignment, even when the value is the same.
                    _premiumVersionPurchase = value;
                    SettingsChangedSubmitter?.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.PremiumVersionPurchase) });
            }
        }

        /// <summary>
        /// No handler can be subscribed yet, so the notifying setters used here write nothing.
        /// </summary>
        public Settings()
        {
            Username = "";
            Password = "";
            Opponents = new List<string> { s_OpponentChoicesToUiStr[OpponentChoices.MYSELF] };
            HighScore = 0;
            MaxWordScore = 0;
            MaxLevel = 0;
            TimesLeftToRate = _initialTimesLeftToRate;
            StartLevel = StartLevels.Easy;
            DictionaryName = "English";
            ServerUri = "https://www.tilegame.example/";
            SoundIsOn = true;
            _pushAddr = "";
            // Each fresh default gets a new random device id, so a missing or unreadable file
            // yields a new one.
            DeviceId = Guid.NewGuid().ToString();
            InstructionsShown = false;
            _premiumVersionPurchase = null;
        }

        private void Settings_SettingsChangedSubmitter(Settings settings, IEnumerable<PropertyInfo> changedProps)
        {
            // FileMode.Create truncates any existing file, and the whole object is written, not
            // only changedProps.
            using (var file = new StreamWriter(new IO.FileStream(_s_settingsFilepath, IO.FileMode.Create)))
            {
                file.Write(JsonConvert.SerializeObject(this));
            }
        }

        public static Settings FromFile()
        {
            var settings = (Settings)null;
            if (IO.File.Exists(_s_settingsFilepath))
            {
                try
                {
                    using (var file = new StreamReader(new IO.FileStream(_s_settingsFilepath, IO.FileMode.Open)))
                    {
                        // Replace makes deserialized lists such as Opponents overwrite the
                        // constructor's defaults instead of being appended to them. Setters run
                        // here while no handler is attached, so loading does not rewrite the file.
                        settings = JsonConvert.DeserializeObject<Settings>(file.ReadToEnd(), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                        // Both a null result and a failed read or parse fall back to defaults
                        // without touching the file.
                        settings = settings != null ? settings : new Settings();
                    }
                }
                catch
                {
                    settings = new Settings();
                }
            }
            else
            {
                settings = new Settings();
            }

            // Subscribed after loading so that only later changes trigger writes.
            settings.SettingsChangedSubmitter += new SettingsChangedSubmitter(settings.Settings_SettingsChangedSubmitter);
            return settings;
        }

        /// <summary>
        /// force overwrites all three values, even with lower ones. MaxWordScore also updates on an
        /// equal value, unlike the other two. Each updated value raises its own event, so one call
        /// can cause up to three file writes.
        /// </summary>
        internal void UpdateGameMaxValuesIfNeeded(bool force, int score, int level, int maxWordScore)
        {
            if (maxWordScore >= MaxWordScore || force)
            {
                MaxWordScore = maxWordScore;
                SettingsChangedSubmitter.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.MaxWordScore) });
            }

            if (score > HighScore || force)
            {
                HighScore = score;
                SettingsChangedSubmitter.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.HighScore) });
            }

            if (level > MaxLevel || force)
            {
                MaxLevel = level;
                SettingsChangedSubmitter.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.MaxLevel) });
            }
        }

        public void SetCredentials(string username, string password)
        {
            var propertiesThatChanged = new List<PropertyInfo>();
            // Values are trimmed before comparing and storing, so input that differs only in
            // surrounding whitespace counts as no change.
            if (Username != username.Trim())
            {
                Username = username.Trim();
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.Username));
            }
            if (Password != password.Trim())
            {
                Password = password.Trim();
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.Password));
            }
            // All changed properties are reported in a single event.
            if (propertiesThatChanged.Count > 0)
            {
                SettingsChangedSubmitter.Invoke(this, propertiesThatChanged);
            }
        }

        public void SetValues(List<string> opponentNames, string dictionaryName, StartLevels startLevel, string appPushUri)
        {
            var propertiesThatChanged = new List<PropertyInfo>();
            if (DictionaryName != dictionaryName)
            {
                DictionaryName = dictionaryName;
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.DictionaryName));
            }
            // The list is replaced only when some current entry is missing from opponentNames.
            // With current [A] and new [A, B], the counts are 1 and 1, so nothing changes; new [B]
            // gives 0 against 1 and replaces it.
            if (Opponents.Where(x => opponentNames.Contains(x)).Count() != Opponents.Count())
            {
                Opponents = opponentNames;
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.Opponents));
            }
            if (StartLevel != startLevel)
            {
                StartLevel = startLevel;
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.StartLevel));
            }
            if (PushAddr != appPushUri)
            {
                // The PushAddr setter raises its own event as well, so a new push address causes
                // two events and two writes.
                PushAddr = appPushUri;
                propertiesThatChanged.Add(getPropertyInfo<Settings>(x => x.PushAddr));
            }

            if (propertiesThatChanged.Count > 0)
            {
                SettingsChangedSubmitter.Invoke(this, propertiesThatChanged);
            }
        }

        public void DecrementAndStoreTimesLeftToRate(bool isRating)
        {
            // Counts down to 0 and then stays there; rating sets -1, which also fails the guard,
            // so later non-rating calls change nothing. Starting from 6, six calls reach 0.
            if (TimesLeftToRate > 0 || isRating)
            {
                TimesLeftToRate = isRating ? -1 : TimesLeftToRate - 1;
                SettingsChangedSubmitter.Invoke(this, new List<PropertyInfo> { getPropertyInfo<Settings>(x => x.TimesLeftToRate) });
            }
        }
    }
}
