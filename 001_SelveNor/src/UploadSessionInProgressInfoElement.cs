/*
 * Groups the upload sessions recorded for one source file, keyed by session Id, together with that
 * file's source info; the store persists its public properties as XML.
 */
namespace SelveNor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using SelveNor.Fta;

    public class UploadSessionInProgressInfoElement {
        private Dictionary<Guid, UploadAttachmentSession> sessions = new Dictionary<Guid, UploadAttachmentSession>();

        public UploadAttachmentSourceInfo SourceInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Ignores null sessions and the empty Guid; a session whose Id is already present replaces
        /// the old one.
        /// </summary>
        internal void AddSession(UploadAttachmentSession session)
        {
            if (session != null && session.Id != Guid.Empty)
            {
                this.sessions[session.Id] = session;
            }
        }

        public int RemoveSessions(Predicate<UploadAttachmentSession> removeAction)
        {
            if (removeAction == null)
            {
                throw new ArgumentNullException("removeAction");
            }

            // Iterates a copy, because removing from the dictionary while enumerating it would
            // throw. Returns how many sessions the predicate removed.
            var list = new List<KeyValuePair<Guid, UploadAttachmentSession>>(this.sessions);

            int count = 0;
            foreach (var keyValuePair in list)
            {
                if (removeAction(keyValuePair.Value))
                {
                    this.sessions.Remove(keyValuePair.Key);
                    ++count;
                }
            }

            return count;
        }

        public bool HasSessions
        {
            get
            {
                return this.sessions.Count > 0;
            }
        }

        /// <summary>
        /// The getter returns a fresh array, so changing that array does not affect the element.
        /// The setter replaces all sessions and skips the entries AddSession rejects.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public UploadAttachmentSession[] Sessions
        {
            get
            {
                return new List<UploadAttachmentSession>(this.sessions.Values).ToArray();
            }

            set
            {
                this.sessions.Clear();
                if (value != null)
                {
                    foreach (var element in value)
                    {
                        this.AddSession(element);
                    }
                }
            }
        }
    }
}
