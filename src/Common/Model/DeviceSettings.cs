/*
 * Stores one device's push-notification registration for a user: device and user identity, the
 * push address and its kind, registration times and a disable flag. DbPushAddrType mirrors
 * PushAddrType as text for storage that keeps the enum as a string.
 */
using System;

namespace DoDaWord.Common.Model
{
    public class DeviceSettings : Item
    {
        #region Properties
        #region Simple Properties
        public string DeviceId { get; set; }

        public Guid UserId { get; set; }

        public string Username { get; set; }

        public string DbPushAddrType
        {
            get
            {
                return PushAddrType.ToString();
            }
            set
            {
                // Setting this replaces PushAddrType with the value parsed from the text; reading
                // it gives the enum name, for example Droid.
                PushAddrType = value.ParseEnum<PushAddrType>();
            }
        }

        public PushAddrType PushAddrType { get; set; }

        public DateTime PushRegDate { get; set; }

        public DateTime PushUpdRegDate { get; set; }

        public string PushAddr { get; set; }

        public bool PushDisabled { get; set; }
        #endregion Simple Properties
        #endregion Properties
        #region Functions
        #region Public
        public DeviceSettings()
        {
        }

        public DeviceSettings(
            Guid userId,
            string userName, 
            string deviceId,
            PushAddrType pushAddrType, 
            string pushAddr)
        {
            DeviceId = deviceId;
            PushAddr = pushAddr;
            PushAddrType = pushAddrType;
            PushDisabled = false;
            // Both registration dates receive the same local-time instant, so a fresh registration
            // starts with equal dates.
            PushUpdRegDate = (PushRegDate = System.DateTime.Now);
            UserId = userId;
            Username = userName;
        }
        #endregion Public
        #endregion Functions
    }
}
