/*
 * Markup extension base that returns itself, so each derived converter can be declared inline in
 * XAML.
 */
using System;
using System.Windows.Markup;

namespace VisualPropertyEditor.Abstractions.Classes.Converters
{
    internal class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
