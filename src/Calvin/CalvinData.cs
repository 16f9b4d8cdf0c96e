using System.Collections.Generic;

namespace Zensaro.Data.Calvin
{
  /// <summary>
  /// A file model: one required header plus a list of data groups looked up by name.
  /// </summary>
  public class CalvinData
  {
    public DataHeaderLevelAccessor DataHeaderLevels { get; private set; }
    public DataHeader DataHeader { get; private set; }
    public DataGroupAccessor DataGroups { get; private set; }

    /// <summary>
    /// Starts with an empty group list; groups can be added later because the accessor is a List.
    /// </summary>
    public CalvinData(string dataTypeIdentifier) : this(new DataHeader(dataTypeIdentifier), new DataGroup[]{}) { }

    public CalvinData(string dataTypeIdentifier, string fileIdentifier, string creationDateTime, string locale) : this(new DataHeader(dataTypeIdentifier, fileIdentifier, creationDateTime, locale), new DataGroup[]{}) {}

    public CalvinData(DataHeader dataHeader, IEnumerable<DataGroup> dataGroups) {
      if (dataHeader == null) {
        throw new System.ArgumentNullException("Data header cannot be null.");
      }

      this.DataHeader = dataHeader;
      // The level accessor keeps a reference to this object, so it always reads the current
      // DataHeader, not a snapshot.
      this.DataHeaderLevels = new DataHeaderLevelAccessor(this);
      this.DataGroups = new DataGroupAccessor(dataGroups);
    }

    public class DataHeaderLevelAccessor {
      readonly CalvinData data;

      public DataHeaderLevelAccessor(CalvinData data) {
        if (data == null) {
          throw new System.ArgumentNullException("Data cannot be null.");
        }
        this.data = data;
      }

      public DataHeader this[int index] {
        get {
          return data.DataHeader.DataHeaderLevels[index];
        }
      }

      public DataHeader this[string dataTypeIdentifier] {
        get {
          return data.DataHeader.DataHeaderLevels[dataTypeIdentifier];
        }
      }
    }

    /// <summary>
    /// Name lookups scan the list in order; duplicate names are allowed, and only the first match
    /// is ever found or removed.
    /// </summary>
    public class DataGroupAccessor : List<DataGroup> {
      public DataGroupAccessor(IEnumerable<DataGroup> dataGroups) : base(dataGroups) { }

      public DataGroup this[string dataGroupName] {
        get {
          DataGroup dataGroup;
          if (!this.TryGet(dataGroupName, out dataGroup)) {
            throw new KeyNotFoundException("No data group found with name: " + dataGroupName);
          }
          return dataGroup;
        }
      }

      public bool TryGet(string dataGroupName, out DataGroup dataGroup) {
        if (dataGroupName == null) {
          throw new System.ArgumentNullException("Data group name cannot be null.");
        }

        foreach (var group in this) {
          // Names are compared ordinally and case-sensitively; a group with a null name never
          // matches, since null names throw above.
          if (group.Name == dataGroupName) {
            dataGroup = group;
            return true;
          }
        }
        dataGroup = null;
        return false;
      }

      public bool Remove(string dataGroupName) {
        if (dataGroupName == null) {
          throw new System.ArgumentNullException("Data group name cannot be null.");
        }

        foreach (var group in this) {
          // Returning inside the loop ends enumeration before the list changes, so removing here
          // does not invalidate the iterator.
          if (group.Name == dataGroupName) {return base.Remove(group);}
        }
        return false;
      }
    }
  }
}
