/*
 * Wraps a compiled pixel shader, loaded from the assembly's resources, as a WPF effect. The effect
 * takes its input through sampler register 0 and a color, a pixel range and a solid flag through
 * constant registers 0 to 3. The constructor pushes each registered value to the shader once so
 * the defaults reach it before any property changes. Later changes flow through the
 * PixelShaderConstantCallback in each property's metadata. Cleanup drops the input brush and the
 * shader so their resources can be released once rendering is done.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PyramidRenderer.Shaders
{
    internal class ChannelColorMapEffect : ShaderEffect
    {
        public ChannelColorMapEffect()
            : base()
        {
            // Each instance builds its own PixelShader from the pack URI rather than sharing a
            // static one, so Cleanup nulling it on one effect leaves other instances untouched.
            this.PixelShader = this.GetPixelShader();

            // UpdateShaderValue sends the current, here default, values; without these calls the
            // shader registers would stay unset until each property was first changed.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(ColorProperty);
            this.UpdateShaderValue(PixelMinProperty);
            this.UpdateShaderValue(PixelMaxProperty);
            this.UpdateShaderValue(IsSolidProperty);
        }

        public void Cleanup()
        {
            //
            // Allow for quick actual object free when assigning Input to null
            //
            this.Input = null;
            this.PixelShader = null;
        }

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(ChannelColorMapEffect), 0);
        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(ChannelColorMapEffect),
            new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));
        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public static readonly DependencyProperty PixelMinProperty =
            DependencyProperty.Register("PixelMin", typeof(double), typeof(ChannelColorMapEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
        public double PixelMin
        {
            get { return (double)GetValue(PixelMinProperty); }
            set { SetValue(PixelMinProperty, value); }
        }

        public static readonly DependencyProperty PixelMaxProperty =
            DependencyProperty.Register("PixelMax", typeof(double), typeof(ChannelColorMapEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
        public double PixelMax
        {
            get { return (double)GetValue(PixelMaxProperty); }
            set { SetValue(PixelMaxProperty, value); }
        }

        /// <summary>
        /// Kept as a double because shader constants are floating point; callers pass 1 for solid
        /// and 0 otherwise, as ChannelColorMapShader.Run does.
        /// </summary>
        public static readonly DependencyProperty IsSolidProperty =
            DependencyProperty.Register("IsSolid", typeof(double), typeof(ChannelColorMapEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));
        public double IsSolid
        {
            get { return (double)GetValue(IsSolidProperty); }
            set { SetValue(IsSolidProperty, value); }
        }

        private PixelShader GetPixelShader()
        {
            return new PixelShader() { UriSource = new Uri("pack://application:,,,/PyramidRenderer;component/Shaders/ChannelColorMap.ps") };
        }
    }
}
