/*
 * Holds the display settings for one image channel (color, pixel range, gamma, opacity, flags and
 * a list of color maps) and raises PropertyChanged whenever a setter actually changes a value. It
 * also saves and restores every setting as child XML elements. WriteToXml emits one element per
 * field plus one ColorMap element per map. ReadFromXml reads them back by element name and falls
 * back to defaults for any element that is absent. CopyFrom copies every public property through
 * reflection so the setters' change checks and notifications apply, while Equals compares the raw
 * fields and the color maps in order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Xml;

namespace PyramidRenderer.Various
{
    /// <summary>
    /// Instances are compared by value in Equals but hashed by Guid alone, so equal instances
    /// always share a hash code, while instances with the same Guid and different settings collide.
    /// </summary>
    public class ChannelParameters: IChannelPreprocessParameters, INotifyPropertyChanged
    {
        /// <summary>
        /// Passed as the precision argument to DoubleEqualsWithPrecision in every double setter; a
        /// new value that method reports as equal to the current one is ignored and raises no
        /// PropertyChanged.
        /// </summary>
        const int FloatingPointComparaisonToleranceFor16BitsRange = 5;
        
        /// <summary>
        /// Field initializers give a new instance white color, a 0 to 1 pixel range, full opacity,
        /// gamma 1 and a camera scale of 65535 (ushort.MaxValue). ReadFromXml uses the same values
        /// when an element is missing, except that Visible then defaults to true while a new
        /// instance starts invisible.
        /// </summary>
        Guid guid = Guid.Empty;
        string name = string.Empty;
        bool isAdditive;
        bool isVisible;
        bool isInverted;
        Color color = Colors.White;
        double pixelMin;
        double pixelMax = 1;
        double computedPixelMin;
        double computedPixelMax = 1;
        double opacity = 1.0;
        double cameraPixelMax = 1;
        double cameraScale = ushort.MaxValue;  //scale of pixel for computation
        double gamma = 1;
        bool zeroIsTransparent;
        bool saturationWarningEnabled;

        /// <summary>
        /// The non-double properties share one pattern: compare with !=, assign, then raise
        /// PropertyChanged with the property name, so assigning the current value does nothing.
        /// </summary>
        public Guid Guid
        {
            get => guid;
            set
            {
                if (guid != value)
                {
                    guid = value;
                    OnPropertyChanged(nameof(Guid));
                }
            }
        }

        /// <summary>
        /// Equals calls name.Equals on this field, so it has to stay non-null; it starts as an
        /// empty string for that reason.
        /// </summary>
        public string Name
        {
            get => name;
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public bool IsAdditive
        {
            get => isAdditive;
            set
            {
                if (isAdditive != value)
                {
                    isAdditive = value;
                    OnPropertyChanged(nameof(IsAdditive));
                }
            }
        }

        public bool IsInverted
        {
            get => isInverted;
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                    OnPropertyChanged(nameof(IsInverted));
                }
            }
        }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        public bool ZeroIsTransparent
        {
            get => zeroIsTransparent;
            set
            {
                if (zeroIsTransparent != value)
                {
                    zeroIsTransparent = value;
                    OnPropertyChanged(nameof(ZeroIsTransparent));
                }
            }
        }

        /// <summary>
        /// Color is a value type, so comparing and assigning covers all four channels; ReadFromXml
        /// writes the A, R, G and B bytes straight into this field.
        /// </summary>
        public Color Color
        {
            get => color;
            set
            {
                if (color != value)
                {
                    color = value;
                    OnPropertyChanged(nameof(Color));
                }
            }
        }

        /// <summary>
        /// Double setters compare with DoubleEqualsWithPrecision instead of !=, so an assignment
        /// the method deems within tolerance keeps the old value and stays silent.
        /// </summary>
        public double PixelMin
        {
            get => pixelMin;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(pixelMin, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    pixelMin = value;
                    OnPropertyChanged(nameof(PixelMin));
                }
            }
        }

        public double PixelMax
        {
            get => pixelMax;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(pixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    pixelMax = value;
                    OnPropertyChanged(nameof(PixelMax));
                }
            }
        }

        /// <summary>
        /// Stored, serialized and compared separately from PixelMin and PixelMax;
        /// MultiChannelCorrelator passes only PixelMin and PixelMax to its shader.
        /// </summary>
        public double ComputedPixelMin
        {
            get => computedPixelMin;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(computedPixelMin, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    computedPixelMin = value;
                    OnPropertyChanged(nameof(ComputedPixelMin));
                }
            }
        }

        public double ComputedPixelMax
        {
            get => computedPixelMax;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(computedPixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    computedPixelMax = value;
                    OnPropertyChanged(nameof(ComputedPixelMax));
                }
            }
        }

        public double CameraPixelMax
        {
            get => cameraPixelMax;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(cameraPixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    cameraPixelMax = value;
                    OnPropertyChanged(nameof(CameraPixelMax));
                }
            }
        }

        public double CameraScale
        {
            get => cameraScale;
            set
            {
                if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(cameraScale, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    cameraScale = value;
                    OnPropertyChanged(nameof(CameraScale));
                }
            }
        }

        /// <summary>
        /// MultiChannelCorrelator skips a channel whose Opacity is zero or below, just as it skips
        /// an invisible one.
        /// </summary>
        public double Opacity { get => opacity; set
        {
            if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(opacity, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        } }

        public double Gamma { get => gamma; set
        {
            if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(gamma, value, FloatingPointComparaisonToleranceFor16BitsRange))
            {
                gamma = value;
                OnPropertyChanged(nameof(Gamma));
            }
        }
        }
        
        public bool SaturationWarningEnabled
        {
            get => saturationWarningEnabled;
            set
            {
                if (saturationWarningEnabled != value)
                {
                    saturationWarningEnabled = value;
                    OnPropertyChanged(nameof(SaturationWarningEnabled));
                }
            }
        }
        
        /// <summary>
        /// Plain auto-property: replacing or editing the list raises no PropertyChanged, and
        /// CopyFrom sets it to null when the source list is null. Equals treats two null lists as
        /// equal.
        /// </summary>
        public IList<ColorMap> ColorMaps { get; set; } = new List<ColorMap>();
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Null-conditional invoke: with no subscribers nothing happens; otherwise handlers run
        /// synchronously on the thread that called the setter.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Appends children to xmlChannelParameters in a fixed order: first the scalars, then one
        /// ColorMap element per map, each filled by ColorMap.WriteToXml. Booleans are written as
        /// True or False, and numbers use the current culture's ToString, which is what bool.Parse
        /// and double.Parse in ReadFromXml expect under the same culture.
        /// </summary>
        public void WriteToXml(XmlDocument xmlDocument, XmlElement xmlChannelParameters)
        {
            var element = xmlDocument.CreateElement("Guid");
            element.InnerText = guid.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Name");
            element.InnerText = name;
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Additive");
            element.InnerText = isAdditive.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Inverted");
            element.InnerText = isInverted.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Visible");
            element.InnerText = isVisible.ToString();
            xmlChannelParameters.AppendChild(element);

            // Color is stored as four byte attributes on one element rather than as inner text.
            element = xmlDocument.CreateElement("Color");
            element.SetAttribute("A", color.A.ToString());
            element.SetAttribute("R", color.R.ToString());
            element.SetAttribute("G", color.G.ToString());
            element.SetAttribute("B", color.B.ToString());
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("PixelMin");
            element.InnerText = pixelMin.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("PixelMax");
            element.InnerText = pixelMax.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("CameraPixelMax");
            element.InnerText = cameraPixelMax.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("CameraScale");
            element.InnerText = cameraScale.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("ComputedPixelMin");
            element.InnerText = computedPixelMin.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("ComputedPixelMax");
            element.InnerText = computedPixelMax.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Opacity");
            element.InnerText = opacity.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("Gamma");
            element.InnerText = gamma.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("ZeroIsTransparent");
            element.InnerText = zeroIsTransparent.ToString();
            xmlChannelParameters.AppendChild(element);

            element = xmlDocument.CreateElement("SaturationWarningEnabled");
            element.InnerText = saturationWarningEnabled.ToString();
            xmlChannelParameters.AppendChild(element);

            // Each map gets its own ColorMap element, so ReadFromXml can rebuild the list in the
            // same order with SelectNodes.
            foreach (var colorMap in ColorMaps)
            {
                element = xmlDocument.CreateElement("ColorMap");
                colorMap.WriteToXml(xmlDocument, element);
                xmlChannelParameters.AppendChild(element);
            }
        }

        /// <summary>
        /// Assigns fields directly instead of going through the setters, so loading raises no
        /// PropertyChanged and skips the tolerance checks. Each child is found by name with
        /// SelectSingleNode, so element order does not matter. An absent element yields a default,
        /// while a present element with unparsable text makes its Parse call throw, and any fields
        /// read before it stay changed.
        /// </summary>
        public void ReadFromXml(XmlDocument xmlDocument, XmlElement xmlElement)
        {
            var node = xmlElement.SelectSingleNode("Guid") as XmlElement;
            guid = node != null ? Guid.Parse(node.InnerText) : Guid.Empty;

            node = xmlElement.SelectSingleNode("Name") as XmlElement;
            name = node != null ? node.InnerText : string.Empty;

            node = xmlElement.SelectSingleNode("Additive") as XmlElement;
            isAdditive = node != null && bool.Parse(node.InnerText);

            node = xmlElement.SelectSingleNode("Inverted") as XmlElement;
            isInverted = node != null && bool.Parse(node.InnerText);

            node = xmlElement.SelectSingleNode("Visible") as XmlElement;
            // Unlike the other flags, a missing Visible element means visible.
            isVisible = node == null || bool.Parse(node.InnerText);

            // The four bytes are written into the existing color field one channel at a time; a
            // Color element must then carry all four attributes for byte.Parse to succeed.
            node = xmlElement.SelectSingleNode("Color") as XmlElement;
            if (node != null)
            {
                color.A = byte.Parse(node.GetAttribute("A"));
                color.R = byte.Parse(node.GetAttribute("R"));
                color.G = byte.Parse(node.GetAttribute("G"));
                color.B = byte.Parse(node.GetAttribute("B"));
            }
            else
            {
                color = Colors.White;
            }

            node = xmlElement.SelectSingleNode("PixelMin") as XmlElement;
            pixelMin = node != null ? double.Parse(node.InnerText) : 0;

            node = xmlElement.SelectSingleNode("PixelMax") as XmlElement;
            pixelMax = node != null ? double.Parse(node.InnerText) : 1;

            node = xmlElement.SelectSingleNode("CameraPixelMax") as XmlElement;
            cameraPixelMax = node != null ? double.Parse(node.InnerText) : 1;

            node = xmlElement.SelectSingleNode("CameraScale") as XmlElement;
            // A missing CameraScale falls back to 65535, matching the field initializer.
            cameraScale = node != null ? double.Parse(node.InnerText) : ushort.MaxValue;

            node = xmlElement.SelectSingleNode("ComputedPixelMin") as XmlElement;
            computedPixelMin = node != null ? double.Parse(node.InnerText) : 0;

            node = xmlElement.SelectSingleNode("ComputedPixelMax") as XmlElement;
            computedPixelMax = node != null ? double.Parse(node.InnerText) : 1;

            node = xmlElement.SelectSingleNode("Opacity") as XmlElement;
            opacity = node != null ? double.Parse(node.InnerText) : 1;

            node = xmlElement.SelectSingleNode("Gamma") as XmlElement;
            gamma = node != null ? double.Parse(node.InnerText) : 1;

            node = xmlElement.SelectSingleNode("ZeroIsTransparent") as XmlElement;
            zeroIsTransparent = node != null && bool.Parse(node.InnerText);

            node = xmlElement.SelectSingleNode("SaturationWarningEnabled") as XmlElement;
            saturationWarningEnabled = node != null && bool.Parse(node.InnerText);

            // The list is cleared first so that repeated reads replace the maps rather than append
            // to them; this requires ColorMaps to be non-null.
            ColorMaps.Clear();

            foreach (XmlNode colorMapNode in xmlElement.SelectNodes("ColorMap"))
            {
                var colorMapElement = colorMapNode as XmlElement;
                var colorMap = new ColorMap();
                colorMap.ReadFromXml(xmlDocument, colorMapElement);
                ColorMaps.Add(colorMap);
            }
        }
        
        /// <summary>
        /// Copies every public property of the runtime type of parameters onto the same-named
        /// property of this instance through its setter. Changed values therefore raise
        /// PropertyChanged, and doubles within tolerance are left as they were. This instance's
        /// type must expose each of those properties with a setter. ColorMaps is set once by that
        /// loop and then replaced with a new list holding the same ColorMap objects, so the two
        /// lists are separate but the maps are shared.
        /// </summary>
        public void CopyFrom(ChannelParameters parameters)
        {
            System.Reflection.PropertyInfo[] properties = parameters.GetType().GetProperties();

            foreach (var property in properties)
            {
                this.GetType().GetProperty(property.Name).SetValue(this, property.GetValue(parameters, null), null);
            }
            ColorMaps = parameters.ColorMaps?.ToList();
        }

        /// <summary>
        /// Compares the backing fields with exact double equality rather than the setters'
        /// tolerance, so values a setter would treat as unchanged can still make two instances
        /// unequal. ColorMaps match when both are null, or when both have the same count and
        /// ColorMap.Equals holds at each index; the same maps in another order compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is ChannelParameters other))
            {
                return false;
            }

            if (guid.Equals(other.guid) && name.Equals(other.name) && isAdditive.Equals(other.isAdditive) && isVisible.Equals(other.isVisible) && isInverted.Equals(other.isInverted) && color.Equals(other.color) && pixelMin.Equals(other.pixelMin) && pixelMax.Equals(other.pixelMax) && computedPixelMin.Equals(other.computedPixelMin) && computedPixelMax.Equals(other.computedPixelMax) && opacity.Equals(other.Opacity) && cameraPixelMax.Equals(other.cameraPixelMax) && cameraScale.Equals(other.cameraScale) && gamma.Equals(other.gamma) && zeroIsTransparent.Equals(other.zeroIsTransparent) && saturationWarningEnabled.Equals(other.saturationWarningEnabled))
            {
                if (ColorMaps == null && other.ColorMaps == null)
                {
                    return true;
                }
                if (ColorMaps == null || other.ColorMaps == null)
                {
                    return false;
                }

                if (ColorMaps.Count != other.ColorMaps.Count)
                {
                    return false;
                }

                for (int i = 0; i < ColorMaps.Count; i++)
                {
                    if (!ColorMaps[i].Equals(other.ColorMaps[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses only the Guid, which Equals also requires to match, so equal instances always hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return guid.GetHashCode();
        }
    }
}
