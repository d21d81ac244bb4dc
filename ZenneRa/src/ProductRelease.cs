namespace ZenneRa
{
  /// <summary>
  /// A release offered by the update feed. The members keep the feed's JSON names.
  /// </summary>
  internal sealed class ProductRelease
  {
    public string version { get; set; }
    public long size { get; set; }
  }
}
