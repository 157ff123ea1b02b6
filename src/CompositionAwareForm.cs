using System.Windows.Forms;

/// <summary>
/// A form that is informed whenever the desktop composition state changes.
/// </summary>
public class CompositionAwareForm : global::System.Windows.Forms.Form
    {
        /// <summary>
        /// Messages with this number trigger OnCompositionChanged.
        /// </summary>
        private int _compositionChangedMessage = 798;

        /// <summary>
        /// Intercepts the composition change message before passing every message on.
        /// </summary>
        /// <param name="e"></param>
        protected override void WndProc(ref Message e)
        {
            // The notification runs before default processing, and every message, including this
            // one, still reaches base.WndProc.
            if (e.Msg == _compositionChangedMessage)
            {
                OnCompositionChanged(CompositionState.IsCompositionEnabled());
            }
            base.WndProc(ref e);
        }

        /// <summary>
        /// Called when the desktop composition state has changed.
        /// </summary>
        /// <param name="activated">The current composition state.</param>
        protected virtual void OnCompositionChanged(bool activated)
        {
        }
    }
