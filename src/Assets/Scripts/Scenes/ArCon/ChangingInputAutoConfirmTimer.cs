/*
 * Remembers when the last edit happened. ShouldConfirm turns true once timeoutMs has passed since
 * then, and Cancel clears the start until the next NoteEdit.
 */
using System;

namespace Assets.Scripts.Scenes.ArCon
{
    public sealed class ChangingInputAutoConfirmTimer
    {
        private DateTime? startedAt;

        public void NoteEdit(DateTime now)
        {
            startedAt = now;
        }

        public void Cancel()
        {
            startedAt = null;
        }

        public bool ShouldConfirm(DateTime now, int timeoutMs)
        {
            if (timeoutMs <= 0 || !startedAt.HasValue)
            {
                return false;
            }

            return (now - startedAt.Value).TotalMilliseconds >= timeoutMs;
        }
    }
}
