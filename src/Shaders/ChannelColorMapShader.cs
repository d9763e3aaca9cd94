/*
 * Renders an ImageSource through ChannelColorMapEffect off screen and captures the result as a
 * bitmap. The constructor builds one Image inside a Viewbox with the effect attached. Run then
 * sizes the image to the source, lays the Viewbox out by hand, copies the color, range and solid
 * settings onto the effect, and renders into a RenderTargetBitmap that becomes Output. Source must
 * be set before Run, and settings reach the effect only when Run copies them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer.Shaders
{
    public class ChannelColorMapShader
    {
        public ImageSource Source
        {
            get { return source; }
            set
            {
                if (this.source != value)
                {
                    this.source = value;
                }
            }
        }

        public Color Color
        {
            get { return color; }
            set
            {
                if (this.color != value)
                {
                    this.color = value;
                }
            }
        }

        public double PixelMin
        {
            get;
            set;
        }

        public double PixelMax
        {
            get;
            set;
        } = 1;

        public bool IsSolid
        {
            get { return isSolid; }
            set
            {
                if (this.isSolid != value)
                {
                    this.isSolid = value;
                }
            }
        }

        public BitmapSource Output
        {
            get { return output; }
            private set
            {
                if (this.output != value)
                {
                    this.output = value;
                }
            }
        }

        public double DpiX { get; set; } = WPF_DPI_X;
        public double DpiY { get; set; } = WPF_DPI_Y;

        private const double WPF_DPI_X = 96d;
        private const double WPF_DPI_Y = 96d;
        private readonly Image img;
        private readonly Viewbox viewbox;
        private readonly ChannelColorMapEffect effect;
        private ImageSource source;
        private Color color = Colors.White;
        private bool isSolid;
        private BitmapSource output;

        /// <summary>
        /// Stretch.None on both elements keeps the source at its own size, so the rendered pixels
        /// line up one to one with the target bitmap.
        /// </summary>
        public ChannelColorMapShader()
        {
            img = new Image();
            img.Stretch = Stretch.None;

            viewbox = new Viewbox();
            viewbox.Stretch = Stretch.None;
            viewbox.Child = img;

            effect = new ChannelColorMapEffect();
            img.Effect = effect;
        }

        public void Run()
        {
            //
            // Size the component to the iteration area and run the render with actual resolution.
            //
            img.BeginInit();
            img.Width = Source.Width;
            img.Height = Source.Height;
            img.Source = Source;

            img.EndInit();

            // The Viewbox is never shown in a window, so Measure, Arrange and UpdateLayout must be
            // called explicitly or it would render at zero size.
            viewbox.Measure(new Size(img.Width,
                                     img.Height));
            viewbox.Arrange(new Rect(0,
                                     0,
                                     img.Width,
                                     img.Height));
            viewbox.UpdateLayout();

            effect.Color = this.color;
            effect.PixelMin = this.PixelMin;
            effect.PixelMax = this.PixelMax;
            // The effect takes the flag as a number: 1 for solid, 0 otherwise.
            effect.IsSolid = this.IsSolid ? 1 : 0;

            // Width and Height are in 96-dpi device-independent units, so the pixel size scales
            // with the requested dpi; for example a source 100 units wide with DpiX 192 gives a
            // 200-pixel-wide bitmap. The int cast truncates any fraction.
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)(img.Width * DpiX / WPF_DPI_X),
                                                            (int)(img.Height * DpiY / WPF_DPI_Y),
                                                            DpiX,
                                                            DpiY,
                                                            PixelFormats.Pbgra32);

            bmp.Render(viewbox);
            this.Output = bmp;

            // Called only after the bitmap has been rendered and stored, because it clears the
            // effect's input and shader.
            effect.Cleanup();

            //
            // Release the image source after fetching Output.
            //
            img.Source = null;

            bmp = null;
        }
    }
}
