/*
 * Uploader that tracks attachment ids itself and, when disposed, deletes any uploaded attachment
 * that was never confirmed. Ids from AddAttachment and OnAttachmentUploaded go into one set and
 * confirmations into another, and Dispose removes the difference. When no explicit list is given,
 * ResolveAttachments falls back to the tracked set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SelveNor.Fta
{
    public class UploaderWithAutoTrackingAttachments: Uploader, IUploaderSession, IDisposable
    {
        public UploaderWithAutoTrackingAttachments(IClassFactory factory): base(factory)
        {
        }
        
        private readonly HashSet<string> _attachmentsConfirmed = new HashSet<string>();
        private readonly HashSet<string> _attachments = new HashSet<string>();

        protected override IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments)
        {
            return sourceAttachments ?? _attachments;
        }
        
        /// <summary>
        /// Also marks the id as confirmed, so attachments added this way are never deleted on
        /// Dispose.
        /// </summary>
        public void AddAttachment(string id)
        {
            _attachments.Add(id);
            ConfirmAttachment(id);
        }
        
        public void ConfirmAttachment(string id)
        {
            _attachmentsConfirmed.Add(id);
        }
        
        public void AddAttachments(IEnumerable<string> ids)
        {
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    AddAttachment(id);
                }
            }
        }

        /// <summary>
        /// Clears only the tracked set; confirmations stay, and ids forgotten here are no longer
        /// deleted on Dispose.
        /// </summary>
        public void Restart()
        {
            _attachments.Clear();
        }

        protected override void ConfirmAttachmentUsage(string attachmentId)
        {
            _attachmentsConfirmed.Add(attachmentId);
            
            base.ConfirmAttachmentUsage(attachmentId);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override void Dispose(bool isDisposing)
        {
            // Удаляем все аттачменты, загрузка которых была начата, вывалилась в
            // исключение, но почему-то повис перед ушедшим на покой менеджером загрузки.
            _attachments.RemoveWhere
                ((id) =>
                 {
                     // Each unconfirmed id is deleted and removed from the set even if the delete
                     // throws, while confirmed ids stay in the set.
                     if (!_attachmentsConfirmed.Contains(id))
                     {
                        try
                        {
                            DeleteAttachment(id);
                        }
                        catch (System.Exception)
                        {
                            // Ignore silently
                        }

                        return true;
                     }
                     else
                     {
                         return false;
                     }
                 });

            base.Dispose(isDisposing);
        }
        
        /// <summary>
        /// Records each finished upload as tracked but unconfirmed, so it is deleted at Dispose
        /// unless it is confirmed first.
        /// </summary>
        protected override void OnAttachmentUploaded(string attachmentId)
        {
            _attachments.Add(attachmentId);            
        }
    }
}
