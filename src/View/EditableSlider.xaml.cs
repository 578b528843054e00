using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AstroPhotoCapture.View
{
    /// <summary>
    /// A slider with a box that shows and edits its value, and a text line below. Converter maps a
    /// slider position to a value and ReverseConverter back (both the identity when unset), so a
    /// slider can run on e.g. a log scale while Value, Minimum and Maximum are real values.
    /// </summary>
    public partial class EditableSlider : UserControl
    {
        public delegate void ValueChangedEventHandler(object sender, double newVal);

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(EditableSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((EditableSlider)d).OnValueChanged()));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(EditableSlider),
            new PropertyMetadata(0.0, (d, e) => ((EditableSlider)d).UpdateControls()));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(EditableSlider),
            new PropertyMetadata(100.0, (d, e) => ((EditableSlider)d).UpdateControls()));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditableSlider),
            new PropertyMetadata(null, (d, e) => ((EditableSlider)d).txtText.Text = (string)e.NewValue));

        private Func<double, double> converter = v => v;
        private Func<double, double> reverseConverter = v => v;
        private bool updating;
        private bool fromSlider;

        /// <summary>
        /// Raised whenever Value changes, from the slider, the box or a binding.
        /// </summary>
        public event ValueChangedEventHandler ValueChanged;

        public EditableSlider()
        {
            InitializeComponent();
            UpdateControls();
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Slider position to value.
        /// </summary>
        public Func<double, double> Converter
        {
            get { return this.converter; }
            set { this.converter = value; UpdateControls(); }
        }

        /// <summary>
        /// Value to slider position.
        /// </summary>
        public Func<double, double> ReverseConverter
        {
            get { return this.reverseConverter; }
            set { this.reverseConverter = value; UpdateControls(); }
        }

        private void OnValueChanged()
        {
            UpdateControls();
            ValueChanged?.Invoke(this, Value);
        }

        /// <summary>
        /// Sets the slider's range and position and the box from the values. The position is kept
        /// while the user drags, and the value is limited to the range only for the position.
        /// </summary>
        private void UpdateControls()
        {
            this.updating = true;
            this.sldPosition.Minimum = this.reverseConverter(Minimum);
            this.sldPosition.Maximum = this.reverseConverter(Maximum);
            if (!this.fromSlider)
            {
                this.sldPosition.Value = this.reverseConverter(Math.Min(Math.Max(Value, Minimum), Maximum));
            }
            this.txtValue.Text = Value.ToString("0.##");
            this.updating = false;
        }

        private void SldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.updating) return;
            this.fromSlider = true;
            Value = this.converter(e.NewValue);
            this.fromSlider = false;
        }

        /// <summary>
        /// Takes a number typed into the box, limited to the range; other text shows the value again.
        /// </summary>
        private void ApplyText()
        {
            if (double.TryParse(this.txtValue.Text, out double result))
            {
                Value = Math.Min(Math.Max(result, Minimum), Maximum);
            }
            UpdateControls();
        }

        private void TxtValue_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyText();
        }

        private void TxtValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) ApplyText();
        }
    }
}
