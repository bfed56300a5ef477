/*
 * Provides an attached Text property that draws placeholder text over a control through an
 * adorner. Setting it finds or creates one adorner per control on the control's adorner layer, and
 * waits for Loaded when no layer exists yet. Later changes only update the adorner's text. The
 * text is drawn only while the control is visible and, for text and password boxes, empty; change
 * handlers keep that state current.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Docker.WPF
{
  public class TextBoxBluePrint : DependencyObject
  {
    public static readonly DependencyProperty TextProperty =
      DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(TextBoxBluePrint), new PropertyMetadata(null, OnTextChanged));

    public static void SetText(Control txtBox, string value)
    {
      txtBox.SetValue(TextProperty, value);
    }

    public static string GetText(Control txtBox)
    {
      return txtBox.GetValue(TextProperty) as string;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var ctl = d as Control;
      var layer = AdornerLayer.GetAdornerLayer(ctl);

      // A control not yet in a visual tree has no adorner layer, so the same change is replayed on
      // Loaded.
      if (layer == null)
      {
        ctl.Loaded += (s, a) => OnTextChanged(d, e);
        return;
      }

      // Reusing an existing adorner means setting the property again does not stack another
      // adorner and more handlers.
      var adorner = layer.GetAdorners(ctl)?.OfType<BluePrintAdorner>().FirstOrDefault();
      if (adorner == null)
      {
        adorner = new BluePrintAdorner(ctl) {Text = GetText(ctl)};
        layer.Add(adorner);

        adorner.Enabled = ShouldBlueprintBeEnablded(ctl);
        

          if (ctl is PasswordBox pb)
        {
          // Password is not a dependency property, so PasswordChanged is used to track whether the
          // box is empty.
          pb.PasswordChanged += (s, a) => { adorner.Enabled = ShouldBlueprintBeEnablded(ctl); };
        }

        DependencyPropertyDescriptor
          .FromProperty(UIElement.VisibilityProperty, typeof(Control))
            .AddValueChanged(ctl, ((s, args) => { adorner.Enabled = ShouldBlueprintBeEnablded(ctl); }));
        DependencyPropertyDescriptor
            .FromProperty(TextBox.TextProperty, typeof(Control))
            .AddValueChanged(ctl, ((s, args) => { adorner.Enabled = ShouldBlueprintBeEnablded(ctl); }));
      }
      else
        adorner.Text = GetText(ctl);
    }

    /// <summary>
    /// Other control types show the text whenever they are visible, whatever their content.
    /// </summary>
    private static bool ShouldBlueprintBeEnablded(Control ctl)
    {
      if (ctl is TextBox tb)
      {
        return tb.Text.Length == 0 &&
               ctl.Visibility == Visibility.Visible;
      }
      
      if (ctl is PasswordBox ps)
      {
        return ps.Password.Length == 0 &&
               ctl.Visibility == Visibility.Visible;
      }

      return ctl.Visibility == Visibility.Visible;
    }


    private class BluePrintAdorner : Adorner
    {
      private readonly Control _ctl;

      private string _text;
      private bool _enabled;

      public BluePrintAdorner(Control adornedElement)
        : base(adornedElement)
      {
        _ctl = adornedElement;
      }

      public string Text
      {
        get => _text;
        set
        {
          // Equal values skip the redraw; any change invalidates the visual so OnRender runs
          // again.
          if (_text == value)
            return;
          _text = value;
          InvalidateVisual();
        }
      }

      public bool Enabled
      {
        get => _enabled;
        set
        {
          if (_enabled == value)
            return;
          _enabled = value;
          InvalidateVisual();
        }
      }

      protected override void OnRender(DrawingContext drawingContext)
      {
        if (Enabled)
        {
          // Draws at 70% opacity with the control's first typeface, font size and brush, offset 4
          // units from the top left and scaled for the current DPI.
          drawingContext.PushOpacity(0.7);
          drawingContext.DrawText(
            new FormattedText(
              Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _ctl.FontFamily.GetTypefaces().First(),
              _ctl.FontSize, _ctl.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip),
            new Point(4, 4));
        }
      }
    }
  }
}
