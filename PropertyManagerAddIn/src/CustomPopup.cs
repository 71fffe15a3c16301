/*
 * A WPF popup that wraps a given element and follows the window containing it. When that window
 * moves or resizes, the popup's offsets are recomputed. Minimizing the window closes the popup,
 * and any other state change reopens it. The parent window is looked up once, in the constructor,
 * so the element must already be inside a window by then for any tracking to happen.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PropertyManagerAddIn
{
    class CustomPopup : Popup
    {
        FrameworkElement _content;
        private Window _parentWindow;

        public CustomPopup(FrameworkElement content)
        {
            _content = content;
            this.StaysOpen = false; // Set to false to allow closing when clicking outside

            // Get the parent window
            _parentWindow = Window.GetWindow(content);

            // With no parent found, no handlers are attached and the popup behaves as a plain
            // Popup.
            if (_parentWindow != null)
            {
                // Subscribe to parent window events
                _parentWindow.LocationChanged += ParentWindow_LocationChanged;
                _parentWindow.SizeChanged += ParentWindow_SizeChanged;
                _parentWindow.StateChanged += ParentWindow_StateChanged;
            }

            this.Child = _content;
        }

        private void ParentWindow_LocationChanged(object sender, EventArgs e)
        {
            UpdatePosition();
        }

        private void ParentWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePosition();
        }

        private void ParentWindow_StateChanged(object sender, EventArgs e)
        {
            UpdateVisibilityBasedOnWindowState();
        }

        // Update the popup position relative to the parent window
        private void UpdatePosition()
        {
            if (_parentWindow != null)
            {
                // Get the position of the parent window; its Left and Top are already screen
                // coordinates
                Point parentPosition = new Point(_parentWindow.Left, _parentWindow.Top);

                // Set the popup's screen position
                this.HorizontalOffset = parentPosition.X;
                this.VerticalOffset = parentPosition.Y;
            }
        }

        // Update the popup visibility based on the parent window's state
        private void UpdateVisibilityBasedOnWindowState()
        {
            if (_parentWindow != null)
            {
                if (_parentWindow.WindowState == WindowState.Minimized)
                {
                    // Closing on minimize and opening on every other state means restoring or
                    // maximizing the window shows the popup again, even if an outside click had
                    // closed it.
                    this.IsOpen = false;
                }
                else
                {
                    // Restore visibility and update position
                    this.IsOpen = true;
                    UpdatePosition();
                }
            }
        }
    }
}
