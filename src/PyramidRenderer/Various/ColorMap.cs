/*
 * Describes one color mapping for a channel (a color, a solid flag and a 16-bit intensity range)
 * and saves and loads it as child XML elements, which ChannelParameters nests under its ColorMap
 * elements. Equality compares all four values, while the hash mixes three of them.
 */
using System;
using System.Windows.Media;
using System.Xml;

namespace PyramidRenderer.Various
{
    public class ColorMap
    {
        public Color Color { get; set; }

        public bool IsSolid { get; set; }

        public ushort UserMinPixelIntensity { get; set; }

        public ushort UserMaxPixelIntensity { get; set; }

        /// <summary>
        /// Missing elements give white, not solid, and 0 for both bounds. The bounds are parsed as
        /// int and then cast to ushort. The XML names PixelMin and PixelMax feed
        /// UserMinPixelIntensity and UserMaxPixelIntensity.
        /// </summary>
        public void ReadFromXml(XmlDocument xmlDocument, XmlElement xmlElement)
        {
            if (xmlElement.SelectSingleNode("Color") is XmlElement nodeColor)
            {
                Color = Color.FromArgb(byte.Parse(nodeColor.GetAttribute("A")), byte.Parse(nodeColor.GetAttribute("R")), byte.Parse(nodeColor.GetAttribute("G")), byte.Parse(nodeColor.GetAttribute("B")));
            }
            else
            {
                Color = Colors.White;
            }

            var node = xmlElement.SelectSingleNode("IsSolid") as XmlElement;
            IsSolid = node != null && bool.Parse(node.InnerText);

            node = xmlElement.SelectSingleNode("PixelMin") as XmlElement;
            UserMinPixelIntensity = (ushort) (node != null ? int.Parse(node.InnerText) : 0);

            node = xmlElement.SelectSingleNode("PixelMax") as XmlElement;
            UserMaxPixelIntensity = (ushort) (node != null ? int.Parse(node.InnerText) : 0);
        }


        /// <summary>
        /// Writes the same element names that ReadFromXml looks up, with the bounds as plain
        /// decimal integers.
        /// </summary>
        public void WriteToXml(XmlDocument xmlDocument, XmlElement xmlColorMap)
        {
            var element = xmlDocument.CreateElement("Color");
            element.SetAttribute("A", Color.A.ToString());
            element.SetAttribute("R", Color.R.ToString());
            element.SetAttribute("G", Color.G.ToString());
            element.SetAttribute("B", Color.B.ToString());
            xmlColorMap.AppendChild(element);

            element = xmlDocument.CreateElement("IsSolid");
            element.InnerText = IsSolid.ToString();
            xmlColorMap.AppendChild(element);

            element = xmlDocument.CreateElement("PixelMin");
            element.InnerText = UserMinPixelIntensity.ToString();
            xmlColorMap.AppendChild(element);

            element = xmlDocument.CreateElement("PixelMax");
            element.InnerText = UserMaxPixelIntensity.ToString();
            xmlColorMap.AppendChild(element);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is ColorMap other))
            {
                return false;
            }

            if (Color.Equals(other.Color) && IsSolid.Equals(other.IsSolid) && UserMinPixelIntensity.Equals(other.UserMinPixelIntensity) && UserMaxPixelIntensity.Equals(other.UserMaxPixelIntensity))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// IsSolid is left out of the hash; because Equals still checks it, maps that differ only
        /// in IsSolid share a hash code but remain unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return Color.GetHashCode() ^ UserMinPixelIntensity.GetHashCode() ^ UserMaxPixelIntensity.GetHashCode();
        }
    }
}
