/*
 * Builds a row of buttons where pressing one selects it and deselects the one selected before,
 * like a radio group. addButtons must run first: it creates the buttons in ButtonsGrid and
 * highlights the button at CurrentlySelected, which starts at 0. The selected button takes the
 * color at its own index in Colors, and all others take the general background. updateNames labels
 * the buttons from a comma-separated string, and updateButtonColors replaces the color list.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Graphics;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiButtonSingleThrow : StackLayout
    {
        private List<Button> Buttons = new List<Button>();
        private int ButtonCount = 2;
        private List<string> ButtonNames;
        /// <summary>
        /// Highlight colors by button index; the constructor fills three entries with the same play
        /// color, so each index highlights alike until updateButtonColors replaces the list.
        /// </summary>
        private List<Color> Colors = new List<Color>();
        /// <summary>
        /// Index of the selected button; it defaults to 0, so the first button starts highlighted.
        /// </summary>
        private int CurrentlySelected;
        public MultiButtonSingleThrow()
        {
            InitializeComponent();

            Colors.Add(Art.TCPlayColor);
            Colors.Add(Art.TCPlayColor);
            Colors.Add(Art.TCPlayColor);
        }

        public void addButtons(int count)
        {
            ButtonCount = count;
            // With fewer than three buttons, the third button column and its spacer column are
            // collapsed to zero width.
            if (ButtonCount < 3)
            {
                extraColumn.Width = 0;
                extraSpaceColumn.Width = 0;
            }
            for (int i = 0; i < ButtonCount; i++)
            {
                Buttons.Add(new Button { Text = "" });
                Buttons[i].VerticalOptions = LayoutOptions.CenterAndExpand;
                Buttons[i].BackgroundColor = Art.GeneralButtonBackgroundColor;
                Buttons[i].TextColor = Art.WhiteText;
                Buttons[i].Pressed += MultiButtonSingleThrow_Pressed;
                // Set grid position to be on even indices as grid lines will be on odd indices
                Grid.SetColumn(Buttons[i], i * 2);
                // Add to ButtonsGrid grid.
                ButtonsGrid.Children.Add(Buttons[i]);
            }
            // Start off with the first button selected
            Buttons[CurrentlySelected].TextColor = Art.WhiteText;
            Buttons[CurrentlySelected].BackgroundColor = Colors[CurrentlySelected];
        }

        private void MultiButtonSingleThrow_Pressed(object sender, EventArgs e)
        {
            // Kept so the old button can be restored after CurrentlySelected moves.
            int Prev = CurrentlySelected;
            for (int i = 0; i < ButtonCount; i++)
            {
                if (sender.Equals(Buttons[i]))
                {
                    // Pressing the button that is already selected returns early and changes no
                    // colors.
                    if (CurrentlySelected == i) return;
                    // else
                    CurrentlySelected = i;
                }
            }
            // If the sender matched no button, Prev equals CurrentlySelected, and the next lines
            // reset and then reapply the same highlight.
            Buttons[Prev].IsEnabled = true;
            Buttons[Prev].TextColor = Art.WhiteText;
            Buttons[Prev].BackgroundColor = Art.GeneralButtonBackgroundColor;
            Buttons[CurrentlySelected].TextColor = Art.WhiteText;
            Buttons[CurrentlySelected].BackgroundColor = Colors[CurrentlySelected];
        }

        public void updateButtons()
        {
            for (int i = 0; i < ButtonCount; i++)
            {
                Buttons[i].Text = ButtonNames[i];
            }
        }

        public string updateNames(string inp)
        {
            // Null input returns an empty string and leaves the existing names and labels as they
            // were.
            if (inp == null)
            {
                return "";
            }
            // A new list is built on each call; with "A,B" the buttons read "A" and "B", and
            // because Split keeps spaces, "A, B" labels the second button " B".
            ButtonNames = new List<string>();
            foreach (var name in inp.Split(','))
            {
                ButtonNames.Add(name);
            }
            for (int i = 0; i < ButtonCount; i++)
            {
                Buttons[i].Text = ButtonNames[i];
            }
            return inp;
        }

        public int updateButtonNumber(int count)
        {
            // Only the stored count changes; no buttons are added or removed here.
            ButtonCount = count;
            return count;
        }

        public void updateButtonColors(List<Color> colors)
        {
            Colors = colors;
            // Only the selected button is repainted now; the others pick up a color from the new
            // list when they are next selected.
            Buttons[CurrentlySelected].BackgroundColor = colors[CurrentlySelected];
        }
    }
}
