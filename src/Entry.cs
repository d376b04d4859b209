using System;
using System.Runtime.Serialization;

// 予定（IsEvent）と To Do の 1 件。entries.json に JSON で保存する。
[DataContract]
internal sealed class Entry
{
    [DataMember]
    public Guid Id;
    [DataMember]
    public string Title;
    [DataMember]
    public string Notes;
    [DataMember]
    public DateTime? Date;
    // "HH:mm"。終日の予定と To Do は空か null。
    [DataMember]
    public string Time;
    [DataMember]
    public string EndTime;
    [DataMember]
    public bool NotInSchedule;
    [DataMember]
    public bool IsEvent;
    [DataMember]
    public bool Done;
    [DataMember]
    public Priority Priority;
}
