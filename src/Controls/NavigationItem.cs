/*
 * Builds a horizontal row of two labels, an icon glyph and a caption, whose texts come from this
 * view's own Icon and Text properties. A tap anywhere on the row runs Command with
 * CommandParameter.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace NavigationMenu
{
    /// <summary>
    /// A side-menu entry: a Font Awesome icon and a text; a tap runs Command with CommandParameter.
    /// </summary>
    public class NavigationItem : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(NavigationItem));
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(string), typeof(NavigationItem));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(NavigationItem));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(NavigationItem));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public NavigationItem()
        {
            var icon = new Label { FontSize = 16, WidthRequest = 30 };
            // The style is looked up by the resource key FontAwesomeLabel as a dynamic resource,
            // so the label takes it once an ancestor or the application defines it, and it follows
            // later changes.
            icon.SetDynamicResource(StyleProperty, "FontAwesomeLabel");
            // Because the binding uses source: this, it reads this view's properties rather than
            // its BindingContext, so the row shows Icon and Text however its context is set.
            icon.SetBinding(Label.TextProperty, new Binding(nameof(Icon), source: this));

            var text = new Label { FontSize = 16, VerticalOptions = LayoutOptions.Center };
            text.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));

            var tap = new TapGestureRecognizer();
            // With no Command set, a tap does nothing. CanExecute is never asked, so a command
            // runs even when it reports that it cannot.
            tap.Tapped += (sender, e) => Command?.Execute(CommandParameter);
            GestureRecognizers.Add(tap);

            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { icon, text } };
        }
    }
}
