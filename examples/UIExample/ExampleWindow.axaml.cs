/*
 * Fills the window's Cards panel with forty cards built in code, each a bordered title and body,
 * so the page has enough content to scroll.
 */
using Avalonia.Controls;

namespace Gallaro.UIExample;

public partial class ExampleWindow : Window
{
    public ExampleWindow()
    {
        InitializeComponent();
        // Every fifth card (5, 10 … 40) gets the featured class; the other thirty-two are
        // interactive.
        for (var i = 1; i <= 40; i++)
        {
            Cards.Children.Add(new Border
            {
                Classes = { "card", i % 5 == 0 ? "featured" : "interactive" },
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Classes = { "title" }, Text = $"CARD {i:00}" },
                        new TextBlock { Classes = { "body" }, Text = "Slides up into place as it crosses the entry line." },
                    }
                }
            });
        }
    }
}
