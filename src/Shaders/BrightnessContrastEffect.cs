using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PyramidRenderer.Shaders
{
    /// <summary>
    /// WPF effect that runs the bricon.ps pixel shader. Input is sampler register 0. Every property
    /// registered with PixelShaderConstantCallback(n) is written to shader constant register n, so
    /// the indices 0 to 13 must stay in step with the shader source.
    /// </summary>
    public class BrightnessContrastEffect : ShaderEffect
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrightnessContrastEffect"/> class.
        /// </summary>
        public BrightnessContrastEffect()
        {
            // All instances share the one static PixelShader loaded from the pack resource.
            PixelShader = m_shader;

            // Constant callbacks fire only when a value changes. Each register is therefore pushed
            // once here, or the shader would not see the metadata defaults until a property is
            // set.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BrightnessProperty);
            this.UpdateShaderValue(ContrastProperty);
            this.UpdateShaderValue(GammaProperty);
            this.UpdateShaderValue(MinProperty);
            this.UpdateShaderValue(MaxProperty);
            this.UpdateShaderValue(RedProperty);
            this.UpdateShaderValue(GreenProperty);
            this.UpdateShaderValue(BlueProperty);
            this.UpdateShaderValue(AlphaProperty);
            this.UpdateShaderValue(PixelDepthProperty);
            this.UpdateShaderValue(PixelRangeMaxProperty);
            this.UpdateShaderValue(SaturationColorProperty);
            // The private float mirror is pushed, not SaturationWarningEnabled itself, because
            // only the mirror has a shader register.
            this.UpdateShaderValue(SaturationWarningEnabledFloatProperty);
            this.UpdateShaderValue(MainColorProperty);
        }

        /// <summary>
        /// SaturationWarningEnabled has no shader callback. This copies it into the private double
        /// mirror on register 12 as 1 or 0, after the base handling has run.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SaturationWarningEnabledProperty)
            {
                this.SaturationWarningEnabledFloat = this.SaturationWarningEnabled ? 1f : 0f;
            }
        }



        /// <summary>
        /// Defines the input property.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(BrightnessContrastEffect), 0);

        /// <summary>
        /// Gets or sets the input.
        /// </summary>
        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }



        /// <summary>
        /// Defines the brightness property.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty =
            DependencyProperty.Register("Brightness", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        /// <summary>
        /// Gets or sets the brightness.
        /// </summary>
        public double Brightness
        {
            get { return (double)this.GetValue(BrightnessProperty); }
            set { this.SetValue(BrightnessProperty, value); }
        }



        /// <summary>
        /// Defines the contrast property.
        /// </summary>
        public static readonly DependencyProperty ContrastProperty =
            DependencyProperty.Register("Contrast", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        /// <summary>
        /// Gets or sets the contrast.
        /// </summary>
        public double Contrast
        {
            get { return (double)this.GetValue(ContrastProperty); }
            set { this.SetValue(ContrastProperty, value); }
        }



        /// <summary>
        /// Defines the gamma property.
        /// </summary>
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

        /// <summary>
        /// Gets or sets the gamma.
        /// </summary>
        public double Gamma
        {
            get { return (double)this.GetValue(GammaProperty); }
            set { this.SetValue(GammaProperty, value); }
        }



        /// <summary>
        /// Defines the min property.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register("Min", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

        /// <summary>
        /// Gets or sets the min.
        /// </summary>
        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { this.SetValue(MinProperty, value); }
        }



        /// <summary>
        /// Defines the max property.
        /// </summary>
        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(4)));

        /// <summary>
        /// Gets or sets the max.
        /// </summary>
        public double Max
        {
            // Max defaults to 65535, the same as the PixelRangeMax default.
            get { return (double)GetValue(MaxProperty); }
            set { this.SetValue(MaxProperty, value); }
        }




        /// <summary>
        /// Defines the red property.
        /// </summary>
        public static readonly DependencyProperty RedProperty =
            DependencyProperty.Register("Red", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(5)));

        /// <summary>
        /// Gets or sets the red.
        /// </summary>
        public float Red
        {
            // The registration stores a boxed double, so the getter unboxes as double before
            // narrowing. Unboxing straight to float would throw InvalidCastException. The setter
            // widens back to double for the same reason.
            get { return (float)(double)this.GetValue(RedProperty); }
            set { this.SetValue(RedProperty, (double)value); }
        }



        /// <summary>
        /// Defines the green property.
        /// </summary>
        public static readonly DependencyProperty GreenProperty =
            DependencyProperty.Register("Green", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(6)));

        /// <summary>
        /// Gets or sets the green.
        /// </summary>
        public float Green
        {
            // Same double-to-float unboxing as Red.
            get { return (float)(double)this.GetValue(GreenProperty); }
            set { this.SetValue(GreenProperty, (double)value); }
        }



        /// <summary>
        /// Defines the blue property.
        /// </summary>
        public static readonly DependencyProperty BlueProperty =
            DependencyProperty.Register("Blue", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(7)));

        /// <summary>
        /// Gets or sets the blue.
        /// </summary>
        public double Blue
        {
            // Blue and Alpha are exposed as double, unlike Red and Green, but feed the same kind
            // of register.
            get { return (double)this.GetValue(BlueProperty); }
            set { this.SetValue(BlueProperty, value); }
        }




        /// <summary>
        /// Defines the alpha property.
        /// </summary>
        public static readonly DependencyProperty AlphaProperty =
            DependencyProperty.Register("Alpha", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(-1.0, PixelShaderConstantCallback(8)));

        /// <summary>
        /// Gets or sets the alpha.
        /// </summary>
        public double Alpha
        {
            get { return (double)this.GetValue(AlphaProperty); }
            set { this.SetValue(AlphaProperty, value); }
        }



        /// <summary>
        /// Defines the depth property.
        /// </summary>
        public static readonly DependencyProperty PixelDepthProperty =
            DependencyProperty.Register("PixelDepth", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(16.0, PixelShaderConstantCallback(9)));

        /// <summary>
        /// Gets or sets the depth. The depth is the actual bit depth of the underlying image (i.e. not necessarily representing the actual range of the pixel value).
        /// </summary>
        public double PixelDepth
        {
            // The default of 16 pairs with the PixelRangeMax default of 65535, which is 2^16 - 1.
            // Change both together when the image depth differs.
            get { return (double)this.GetValue(PixelDepthProperty); }
            set { this.SetValue(PixelDepthProperty, value); }
        }



        /// <summary>
        /// Defines the range max property.
        /// </summary>
        public static readonly DependencyProperty PixelRangeMaxProperty =
            DependencyProperty.Register("PixelRangeMax", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(65535.0, PixelShaderConstantCallback(10)));

        /// <summary>
        /// Gets or sets the range max. The range max is the max possible pixel value based off the actual bit depth of the underlying image. It is NOT necessarily equivalent to the actual bit depth (i.e. if bit depth is 12, this typically means the range is 0-4095).
        /// </summary>
        public double PixelRangeMax
        {
            get { return (double)this.GetValue(PixelRangeMaxProperty); }
            set { this.SetValue(PixelRangeMaxProperty, value); }
        }



        /// <summary>
        /// Defines the saturation color property.
        /// </summary>
        public static readonly DependencyProperty SaturationColorProperty =
            DependencyProperty.Register("SaturationColor", typeof(Color), typeof(BrightnessContrastEffect), new UIPropertyMetadata(Colors.Red, PixelShaderConstantCallback(11)));

        /// <summary>
        /// Gets or sets the saturation color.
        /// </summary>
        public Color SaturationColor
        {
            // A Color property reaches the shader as a float4 in register 11, with each channel
            // scaled to 0..1.
            get { return (Color)this.GetValue(SaturationColorProperty); }
            set { this.SetValue(SaturationColorProperty, value); }
        }



        /// <summary>
        /// Defines the SaturationWarningEnabled property.
        /// </summary>
        public static readonly DependencyProperty SaturationWarningEnabledProperty =
            DependencyProperty.Register("SaturationWarningEnabled", typeof(bool), typeof(BrightnessContrastEffect), new UIPropertyMetadata(false));

        /// <summary>
        /// Gets or sets a value indicating whether the SaturationWarning is enabled.
        /// </summary>
        public bool SaturationWarningEnabled
        {
            get { return (bool)this.GetValue(SaturationWarningEnabledProperty); }
            set { this.SetValue(SaturationWarningEnabledProperty, value); }
        }



        /// <summary>
        /// Defines the SaturationWarningEnabledFloat property.
        /// </summary>
        private static readonly DependencyProperty SaturationWarningEnabledFloatProperty =
            DependencyProperty.Register("SaturationWarningEnabledFloat", typeof(double), typeof(BrightnessContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(12)));

        /// <summary>
        /// Gets or sets the SaturationWarningEnabledFloat.
        /// </summary>
        private double SaturationWarningEnabledFloat
        {
            // Private, so the shader value can only change through SaturationWarningEnabled.
            get { return (double)this.GetValue(SaturationWarningEnabledFloatProperty); }
            set { this.SetValue(SaturationWarningEnabledFloatProperty, value); }
        }


        
        /// <summary>
        /// Defines the main color property.
        /// </summary>
        public static readonly DependencyProperty MainColorProperty =
            DependencyProperty.Register("MainColor", typeof(Color), typeof(BrightnessContrastEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(13)));

        /// <summary>
        /// Gets or sets the main color.
        /// </summary>
        public Color MainColor
        {
            get { return (Color)this.GetValue(MainColorProperty); }
            set { this.SetValue(MainColorProperty, value); }
        }
        
        /// <summary>
        /// One shader object serves the whole process. The pack URI resolves only if bricon.ps is
        /// built into the PyramidRenderer assembly as a Resource.
        /// </summary>
        private static PixelShader m_shader = new PixelShader() { UriSource = new Uri("pack://application:,,,/PyramidRenderer;component/Shaders/bricon.ps") };
    }
}
