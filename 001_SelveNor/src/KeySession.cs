/*
 * Process-wide holder of the current key and its expiry, created lazily the first time Instance is
 * read; Reset sets both back to null.
 */
using System;

namespace SelveNor
{
    public class KeySession : IResetHandler
    {
        #region Instance

        private static KeySession _instance;

        public static KeySession Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new KeySession();
                }

                return _instance;
            }
        }

        #endregion

        public string CurrentKey { get; set; }
        public Nullable<DateTime> KeyExpiresAt { get; set; }

        #region IResetHandler Members

        public void Reset()
        {
            CurrentKey = null;
            KeyExpiresAt = null;
        }
        #endregion
    }
}
