namespace AstroPhotoCapture.View
{
    /// <summary>
    /// Shown modally by the EncodingBuffer after a capture: how many of the buffered frames are
    /// still to be encoded. The bar shrinks as they are.
    /// </summary>
    public partial class BufferWindow : ThemedWindow
    {
        private int currentValue;
        private int maxValue;

        public BufferWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Frames still to be encoded.
        /// </summary>
        public int CurrentValue
        {
            get { return this.currentValue; }
            set { this.currentValue = value; Update(); }
        }

        /// <summary>
        /// Frames that were buffered when the capture ended.
        /// </summary>
        public int MaxValue
        {
            get { return this.maxValue; }
            set { this.maxValue = value; Update(); }
        }

        private void Update()
        {
            this.prgFrames.Maximum = this.maxValue;
            this.prgFrames.Value = this.currentValue;
            this.txtFrames.Text = this.currentValue + " of " + this.maxValue + " frames left to encode";
        }
    }
}
