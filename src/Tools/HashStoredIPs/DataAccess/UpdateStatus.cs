namespace Sitecore.Tools.HashStoredIPs.DataAccess
{
  using System;
  using System.Text;

  /// <summary>
  /// Summary of an update run, formatted as console text by ToString.
  /// </summary>
  internal class UpdateStatus
  {
    private const string SeperatorLine = @"___________________________________________________";
    private const string StatusHeadline = @"Update Status:";

    private const string DocumentsAffectedFmt = @"  Rows/documents affected: {0,18}";
    private const string ProcessingTimeFmt = @"  Processing time: {0,26}";
    private const string UniqueIpAddressesUpdatedFmt = @"  Unique IP addresses hashed: {0,15}";

    /// <summary>
    /// Gets or sets the total number of entities that was updated.
    /// </summary>
    public long? EntitiesUpdated { get; set; }

    /// <summary>
    /// Gets or sets the processing time.
    /// </summary>
    public TimeSpan ProcessingTime { get; set; }

    /// <summary>
    /// Gets or sets the number of unique IP addresses that was updated.
    /// </summary>
    public long? UniqueIpAddressesUpdated { get; set; }

    /// <summary>
    /// Null counts are omitted from the output; the processing time is always printed.
    /// </summary>
    public override string ToString()
    {
      var output = new StringBuilder();

      output.AppendLine();
      output.AppendLine(StatusHeadline);
      output.AppendLine();

      if (EntitiesUpdated != null)
      {
        // The format's field width right-aligns the count in an 18-character column.
        output.AppendLine(string.Format(DocumentsAffectedFmt, EntitiesUpdated));
      }

      if (UniqueIpAddressesUpdated.HasValue)
      {
        output.AppendLine(string.Format(UniqueIpAddressesUpdatedFmt, UniqueIpAddressesUpdated));
      }

      output.AppendLine(string.Format(ProcessingTimeFmt, ProcessingTime));

      return output.ToString();
    }
  }
}
