using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace garmeToServiceKonfiguration
{
    public static class ModulGUI
    {
        /// <summary>
        /// Zeigt eine Meldung als Popup am übergebenen Element an. Das Popup schließt sich beim
        /// nächsten Klick außerhalb. Child ist ein Border, damit der Aufrufer Rahmen und Farbe ändern kann.
        /// </summary>
        public static Popup showPopupMeldung(string meldung, UIElement placementTarget, PlacementMode placement, double horizontalOffset = 0, double verticalOffset = 0)
        {
            return new Popup
            {
                Child = new Border
                {
                    Background = SystemColors.InfoBrush,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = meldung, Margin = new Thickness(6) }
                },
                PlacementTarget = placementTarget,
                Placement = placement,
                HorizontalOffset = horizontalOffset,
                VerticalOffset = verticalOffset,
                StaysOpen = false,
                IsOpen = true
            };
        }
    }
}
