/*
 * Holds the persisted settings, namely a version number, late-icon wait options, managed icons and
 * saved layout profiles, serialized through DataContract. Each class implements
 * IExtensibleDataObject, so members unknown to this code are kept and written back on save.
 * DataContract deserialization runs no constructors or field initializers, so each class repeats
 * its defaults in an OnDeserializing callback. After loading, Validate fills the remaining null
 * members and rejects data it cannot use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace TorvaRix.IconArrange
{
    [DataContract]
    public sealed class Settings : IExtensibleDataObject
    {
        [DataMember] public int Version = 1;
        [DataMember] public bool WaitForLateIcons = true;
        [DataMember] public int WaitSeconds = 60;
        [DataMember] public List<ManagedIcon> Icons = new List<ManagedIcon>();
        [DataMember] public List<LayoutProfile> Layouts = new List<LayoutProfile>();

        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Reapplies the field defaults, which would otherwise stay null or zero for members
        /// missing from the data. A WaitSeconds absent from the file therefore loads as 60, not 0.
        /// </summary>
        [OnDeserializing]
        private void Init(StreamingContext context)
        {
            Version = 1;
            WaitForLateIcons = true;
            WaitSeconds = 60;
            Icons = new List<ManagedIcon>();
            Layouts = new List<LayoutProfile>();
        }

        /// <summary>
        /// Throws InvalidDataException for a version other than 1, a WaitSeconds outside 0 to 300,
        /// null icons, icon ids, layouts or positions, and ids that repeat. Other null lists and
        /// strings are replaced in place, so the method changes the object it checks.
        /// </summary>
        public void Validate()
        {
            if (Version != 1) throw new InvalidDataException("지원하지 않는 설정 버전입니다.");
            if (WaitSeconds < 0 || WaitSeconds > 300) throw new InvalidDataException("늦은 아이콘 대기시간은 0~300초여야 합니다.");
            if (Icons == null) Icons = new List<ManagedIcon>();
            if (Layouts == null) Layouts = new List<LayoutProfile>();
            // Null icons and ids are rejected before the loop below reads icon members and before
            // the grouping by Id.
            if (Icons.Any(x => x == null || x.Id == null)) throw new InvalidDataException("아이콘 항목 또는 ID가 null입니다. 원본을 확인하세요.");
            foreach (var icon in Icons)
            {
                if (icon.Name == null) icon.Name = "";
                if (icon.FileName == null) icon.FileName = "";
                if (icon.Kind == null) icon.Kind = "Library";
                if (icon.SourceRelative == null) icon.SourceRelative = "";
            }
            foreach (var layout in Layouts)
            {
                if (layout == null) throw new InvalidDataException("위치 프로필 항목이 null입니다. 원본을 확인하세요.");
                if (layout.DisplayKey == null) layout.DisplayKey = "";
                if (layout.SavedUtc == null) layout.SavedUtc = "";
                if (layout.Positions == null) layout.Positions = new List<IconPosition>();
                if (layout.Positions.Any(x => x == null)) throw new InvalidDataException("아이콘 위치 항목이 null입니다. 원본을 확인하세요.");
                foreach (var position in layout.Positions) if (position.Name == null) position.Name = "";
            }
            // OrdinalIgnoreCase makes ids that differ only in letter case count as duplicates.
            if (Icons.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("중복된 아이콘 ID가 있습니다.");
        }
    }

    [DataContract]
    public sealed class ManagedIcon : IExtensibleDataObject
    {
        [DataMember] public string Id = "";
        [DataMember] public string Name = "";
        [DataMember] public string FileName = "";
        [DataMember] public string Kind = "Library";
        [DataMember] public string SourceRelative = "";
        [DataMember] public bool Enabled = true;

        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Enabled is reset to true as well, so an icon saved without that member loads as enabled.
        /// </summary>
        [OnDeserializing]
        private void Init(StreamingContext context)
        {
            Id = "";
            Name = "";
            FileName = "";
            Kind = "Library";
            SourceRelative = "";
            Enabled = true;
        }
    }

    [DataContract]
    public sealed class LayoutProfile : IExtensibleDataObject
    {
        // Canonical Explorer list cells, not sparse distances between visible icons and not
        // display DPI. Optional fields default to 0/empty in DataContract so existing profiles
        // retain the established legacy conversion behavior without a schema migration.
        [DataMember(EmitDefaultValue=false)] public int GridX = 0;
        [DataMember(EmitDefaultValue=false)] public int GridY = 0;
        [DataMember(EmitDefaultValue=false)] public int OriginX = 0;
        [DataMember(EmitDefaultValue=false)] public int OriginY = 0;
        [DataMember] public string DisplayKey = "";
        [DataMember] public string SavedUtc = "";
        [DataMember] public List<IconPosition> Positions = new List<IconPosition>();

        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The grid and origin fields need no reset here because members absent from the data
        /// already stay zero.
        /// </summary>
        [OnDeserializing]
        private void Init(StreamingContext context)
        {
            DisplayKey = "";
            SavedUtc = "";
            Positions = new List<IconPosition>();
        }
    }

    [DataContract]
    public sealed class IconPosition : IExtensibleDataObject
    {
        [DataMember] public string Name = "";
        [DataMember] public int X = 0;
        [DataMember] public int Y = 0;

        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Only Name needs a default, since X and Y stay zero when absent.
        /// </summary>
        [OnDeserializing]
        private void Init(StreamingContext context)
        {
            Name = "";
        }
    }
}
