/*
 * Stand-in for Petzold.TextOnPath.TextOnPathElement, outside code that no package registry serves:
 * a FrameworkElement that draws its Text one character at a time along its Path, the characters
 * spread evenly and each turned to the path's direction. The font and brush are the inherited
 * TextElement ones.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Petzold.TextOnPath
{
    public class TextOnPathElement : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextOnPathElement),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof(Geometry), typeof(TextOnPathElement),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Geometry Path { get { return (Geometry)GetValue(PathProperty); } set { SetValue(PathProperty, value); } }

        protected override void OnRender(DrawingContext dc)
        {
            string text = Text;
            if (string.IsNullOrEmpty(text) || Path == null) return;

            PathGeometry path = Path.GetFlattenedPathGeometry();
            Typeface typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, TextElement.GetFontWeight(this), FontStretches.Normal);
            for (int i = 0; i < text.Length; i++)
            {
                Point point, tangent;
                path.GetPointAtFractionLength((i + 0.5) / text.Length, out point, out tangent);
                FormattedText character = new FormattedText(text[i].ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                    TextElement.GetFontSize(this), TextElement.GetForeground(this), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The character stands on the path at its middle, turned to the path's direction.
                dc.PushTransform(new TranslateTransform(point.X, point.Y));
                dc.PushTransform(new RotateTransform(Math.Atan2(tangent.Y, tangent.X) * 180 / Math.PI));
                dc.DrawText(character, new Point(-character.Width / 2, -character.Baseline));
                dc.Pop();
                dc.Pop();
            }
        }
    }
}
