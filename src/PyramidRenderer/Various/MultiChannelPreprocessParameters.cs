/*
 * Holds per-channel preprocessing parameters and an additive alpha, turns each channel's change
 * events into one indexed property-change event, and stores everything as an XML file in a given
 * folder. Reading and writing switch the thread culture to invariant for their duration so numbers
 * are written and parsed with the same format, restoring it in finally. Equality compares channel
 * count, alpha within a delta and each channel in order.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;

using System.Windows.Media.Imaging;
using System.Globalization;

using PyramidRenderer.Types;
using Fei.Logging;

namespace PyramidRenderer.Various {

  public class MultiChannelPreprocessParameters :
		IMultiChannelPreprocessParameters {

		/// <summary>
		/// Stays -1 when a file lacks the AdditiveAlpha attribute; writing always stores it.
		/// </summary>
		public double AdditiveAlpha { get; set; } = -1;

    /// <summary>
    /// Both reading and writing join this fixed name to the given folder.
    /// </summary>
    private const string DefaultFilename = "MultiChannelParams.xml";

    /// <summary>
    /// Static, so writes from all instances in the process are serialized; reading does not take
    /// it.
    /// </summary>
    private static readonly object FileAccessLockObject = new object();

    #region member private readonly List<IChannelPreprocessParameters> channels;

    private readonly List<IChannelPreprocessParameters> channels;

    #endregion

    #region constructor public MultiChannelPreprocessParameters(int count)

    /// <summary>
    /// Creates count channels, each subscribed to forward its changes; with count 0 the list is
    /// empty and no channel is made visible.
    /// </summary>
    public MultiChannelPreprocessParameters(int count) {

      channels = new List<IChannelPreprocessParameters>(count);

      for (int i = 0; i < count; i++) {
        var channelParams = new ChannelParameters();
        channelParams.PropertyChanged += new PropertyChangedEventHandler(channel_PropertyChanged);
        channels.Add(channelParams);
      }

      // First channel is visible per default.
      if (count > 0) {
        ((ChannelParameters)(channels[0])).IsVisible = true;
      }

    }

    #endregion

    #region member public IList<IChannelPreprocessParameters> Channels { get; }

    /// <summary>
    /// Gets the collection of IChannelPreprocessParameters.
    /// </summary>
    public IList<IChannelPreprocessParameters> Channels {
      // The read-only wrapper stops adding or removing channels, but the channel objects stay
      // editable.
      get { return channels.AsReadOnly(); }
    }

    #endregion

    #region member private void channel_PropertyChanged(object sender, PropertyChangedEventArgs e)

    /// <summary>
    /// Finds the sender by reference; a change to IsVisible on the third channel raises
    /// "ChannelParameters[2].IsVisible". If the sender is not in the list the index equals Count.
    /// </summary>
    private void channel_PropertyChanged(object sender, PropertyChangedEventArgs e) {

      int index = 0;
      while (index < channels.Count) {
        if (channels[index] == sender) { break; }
        index++;
      }

      OnPropertyChanged(string.Format("ChannelParameters[{0}].{1}", index, e.PropertyName));

    }

    #endregion

    #region public static MultiChannelPreprocessParameters ReadFromFile(string fileSystemLocation)

    /// <summary>
    /// Returns null when the file is missing or any parsing step throws, which is logged. Count
    /// fixes the channel number first, and each Channel element's Index selects one of those
    /// channels; an index out of range throws and so yields null.
    /// </summary>
    public static MultiChannelPreprocessParameters ReadFromFile(string fileSystemLocation) {

      MultiChannelPreprocessParameters parameters = null;

      string filename = Path.Combine(fileSystemLocation, DefaultFilename);
      if (System.IO.File.Exists(filename)) {

        var currentCulture = Thread.CurrentThread.CurrentCulture;
        // Invariant culture makes a value such as "0.5" parse the same on any locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try {

          var document = new XmlDocument();
          document.Load(filename);

          XmlElement root = document.SelectSingleNode("MultiChannelParameters") as XmlElement;

          parameters = new MultiChannelPreprocessParameters(int.Parse(root.GetAttribute("Count")));
          if (root.HasAttribute("AdditiveAlpha")) {
            parameters.AdditiveAlpha = double.Parse(root.GetAttribute("AdditiveAlpha"));
          }
          
          // Channels with no element in the file keep their defaults, with channel 0 visible.
          foreach (XmlElement channel in root.SelectNodes("Channel")) {

            int index = int.Parse(channel.GetAttribute("Index"));
            ((ChannelParameters)parameters.Channels[index]).ReadFromXml(document, channel);

          }

        } catch (Exception) {

          Log.Write("Invalid MultiChannelPreprocessParameters file.", LogSeverity.Fatal);
          parameters = null;

        } finally {
          Thread.CurrentThread.CurrentCulture = currentCulture;
        }

      }

      return parameters;

    }

    #endregion

    #region public virtual void WriteToFile(string fileSystemLocation)

    /// <summary>
    /// Overwrites the file, creating the folder if needed; exceptions propagate after the culture
    /// is restored.
    /// </summary>
    public virtual void WriteToFile(string fileSystemLocation) {

      var currentCulture = Thread.CurrentThread.CurrentCulture;
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      try {

        lock (FileAccessLockObject) {
          
          var document = new XmlDocument();
          XmlElement root = document.CreateElement("MultiChannelParameters");
          root.SetAttribute("Count", Channels.Count.ToString());
          root.SetAttribute("AdditiveAlpha", AdditiveAlpha.ToString());

          for (int index = 0; index < Channels.Count; index++) {

            XmlElement channel = document.CreateElement("Channel");
            channel.SetAttribute("Index", index.ToString());
            ((ChannelParameters)Channels[index]).WriteToXml(document, channel);
            root.AppendChild(channel);

          }

          document.AppendChild(root);

          System.IO.Directory.CreateDirectory(fileSystemLocation);
          document.Save(Path.Combine(fileSystemLocation, DefaultFilename));
        
        }

      } finally {
        Thread.CurrentThread.CurrentCulture = currentCulture;
      }

    }

    #endregion

    #region public void ApplyOnImage(WriteableBitmap image)

    public void ApplyOnImage(WriteableBitmap image) {
      // Always throws.
      throw new NotSupportedException("MultiChannelPreprocessParameters.ApplyOnImage() is deprecated!");
    }

    #endregion
    
    #region public event PropertyChangedEventHandler PropertyChanged;

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region protected void OnPropertyChanged(string propertyName)

    protected void OnPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
    
    #region public override bool Equals(object obj)

    public override bool Equals(object obj) {

      if (ReferenceEquals(this, obj)) { return true; }
      
      if (!(obj is MultiChannelPreprocessParameters other) || channels.Count != other.channels.Count) {
        return false;
      }
      
      // Alpha values are compared with a tolerance rather than exactly.
      if (!PyramidRenderer.Types.Decimal.DoubleEqualsWithDelta(AdditiveAlpha, other.AdditiveAlpha)) {
        return false;
      }

      for (int i = 0; i < channels.Count; i++) {
        if (!channels[i].Equals(other.channels[i])) { return false; }
      }

      return true;

    }

    #endregion

    #region public override int GetHashCode()

    public override int GetHashCode() {
      // Uses only the first channel's hash, or 0 when there are no channels.
      return (channels.Count == 0 ? 0 : channels[0].GetHashCode());
    }

		#endregion

	}

}
