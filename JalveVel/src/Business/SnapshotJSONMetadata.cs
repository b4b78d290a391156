using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace JalveVel.Business;

/// <summary>
/// a little bit package of information to be read from the snapshot Description field.
/// Is stored as JSON.
/// </summary>
internal class SnapshotJSONMetadata
{
  /// <summary>
  /// Initializes a new instance of the <see cref="SnapshotJSONMetadata"/> class.
  /// </summary>
  public SnapshotJSONMetadata()
  {
    // Starts the lists empty. Deserialization replaces them with the lists from the JSON.
    ServerUpdatesApplied = [];
    ClientUpdatesApplied = [];
  }

  /// <summary>
  /// Gets or sets the SnapshotID.
  /// </summary>
  public string SnapshotID { get; set; }

  /// <summary>
  /// Gets or sets the Version.
  /// </summary>
  [JsonConverter(typeof(VersionConverter))]
  public Version Version { get; set; }

  /// <summary>
  /// Gets or sets the OriginalFullVersion.
  /// </summary>
  [JsonConverter(typeof(VersionConverter))]
  public Version OriginalFullVersion { get; set; }

  /// <summary>
  /// Gets or sets the ServerUpdatesApplied.
  /// </summary>
  public List<string> ServerUpdatesApplied { get; set; }

  /// <summary>
  /// Gets or sets the ClientUpdatesApplied.
  /// </summary>
  public List<string> ClientUpdatesApplied { get; set; }
}
