/*
 * Keeps TorroViaLicense objects in CollectionBase's InnerList and exposes them through a typed
 * read-only indexer and Add.
 */
using System.Collections;

namespace TorroVia.Licensing
{
  public class TorroViaLicenseCollection : CollectionBase
  {
    public TorroViaLicenseCollection()
    {
    }

    public TorroViaLicense this[int index]
    {
      get
      {
        // An out-of-range index throws ArgumentOutOfRangeException from InnerList.
        return (TorroViaLicense)InnerList[index];
      }
    }

    public void Add(TorroViaLicense license)
    {
      // Going through InnerList skips CollectionBase's OnValidate and OnInsert hooks.
      InnerList.Add(license);
    }
  }
}
