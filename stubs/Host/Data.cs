// Stand-in for the host CMS's content API (IDs, versions, databases, items, fields, languages):
// the host cannot be had here. Items live in memory, loaded from the site's content data file.
using Sitecore.Collections;
using Sitecore.Configuration;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Events;
using Sitecore.Globalization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Sitecore.Data
{
    public class ID
    {
        private readonly Guid _guid;

        public ID(Guid guid)
        {
            _guid = guid;
        }

        public ID(string id) : this(Guid.Parse(id))
        {
        }

        public static bool IsID(string id) => Guid.TryParse(id, out _);

        public static ID Parse(string id) => new ID(id);

        public override string ToString() => _guid.ToString("B").ToUpperInvariant();

        public override bool Equals(object obj) => obj is ID other && other._guid == _guid;

        public override int GetHashCode() => _guid.GetHashCode();

        public static bool operator ==(ID left, ID right) => Equals(left, right);

        public static bool operator !=(ID left, ID right) => !Equals(left, right);
    }

    public class Version
    {
        public Version(int number)
        {
            Number = number;
        }

        public int Number { get; }

        public static bool TryParse(string value, out Version version)
        {
            version = int.TryParse(value, out var number) ? new Version(number) : null;
            return version != null;
        }

        public override string ToString() => Number.ToString();
    }

    public class Database
    {
        internal readonly Dictionary<ID, ItemData> Items = new Dictionary<ID, ItemData>();

        public Item GetItem(ID itemId) => GetItem(itemId, Language.Current);

        public Item GetItem(ID itemId, Language language) => GetItem(itemId, language, null);

        /// <summary>
        /// Null only when the item does not exist; without a version, the latest one in the
        /// language (0 when it has none there).
        /// </summary>
        public Item GetItem(ID itemId, Language language, Version version)
        {
            if (!Items.TryGetValue(itemId, out var data))
            {
                return null;
            }

            return new Item(data, language, version?.Number ?? data.LatestNumber(language));
        }

        public Item GetItem(string pathOrId)
        {
            if (ID.IsID(pathOrId))
            {
                return GetItem(ID.Parse(pathOrId));
            }

            var data = Items.Values.FirstOrDefault(item => string.Equals(item.Path, pathOrId.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            return data == null ? null : GetItem(data.Id);
        }

        /// <summary>
        /// Reads one item element of the content data file, with its versions and children.
        /// </summary>
        internal void Load(XElement element, ItemData parent, Dictionary<ID, List<(ID, string)>> templates)
        {
            var templateId = (string)element.Attribute("template");
            var data = new ItemData
            {
                Id = new ID((string)element.Attribute("id")),
                Name = (string)element.Attribute("name"),
                TemplateId = templateId == null ? null : new ID(templateId),
                Parent = parent,
                Database = this
            };
            data.Fields = data.TemplateId != null && templates.TryGetValue(data.TemplateId, out var fields) ? fields : new List<(ID, string)>();
            Items[data.Id] = data;
            parent?.Children.Add(data);
            foreach (var version in element.Elements("version"))
            {
                var values = version.Elements("field").ToDictionary(field => new ID((string)field.Attribute("id")), field => field.Value);
                values[Item.CreatedFieldId] = (string)version.Attribute("created");
                values[Item.UpdatedFieldId] = (string)version.Attribute("updated");
                data.Versions.Add(new VersionData(new Language((string)version.Attribute("language")), (int)version.Attribute("number"), values));
            }

            foreach (var child in element.Elements("item"))
            {
                Load(child, data, templates);
            }
        }
    }
}

namespace Sitecore.Data.Items
{
    internal class ItemData
    {
        public ID Id;
        public string Name;
        public ID TemplateId;
        public ItemData Parent;
        public Database Database;
        public List<(ID Id, string Name)> Fields;
        public readonly List<ItemData> Children = new List<ItemData>();
        public readonly List<VersionData> Versions = new List<VersionData>();

        public string Path => (Parent?.Path ?? string.Empty) + "/" + Name;

        /// <summary>
        /// The highest version number in the language, 0 when it has none there.
        /// </summary>
        public int LatestNumber(Language language) => Versions.Where(v => v.Language == language).Select(v => v.Number).DefaultIfEmpty().Max();
    }

    internal class VersionData
    {
        public VersionData(Language language, int number, Dictionary<ID, string> values)
        {
            Language = language;
            Number = number;
            Values = values;
        }

        public readonly Language Language;
        public readonly int Number;
        public readonly Dictionary<ID, string> Values;
    }

    /// <summary>
    /// One item in one language and version number; the version need not exist.
    /// </summary>
    public class Item
    {
        internal static readonly ID CreatedFieldId = new ID("{5A1C8A43-5E7B-4C62-9D3E-0C4B6D1E7F01}");
        internal static readonly ID UpdatedFieldId = new ID("{5A1C8A43-5E7B-4C62-9D3E-0C4B6D1E7F02}");
        internal readonly ItemData Data;

        internal Item(ItemData data, Language language, int number)
        {
            Data = data;
            Language = language;
            Version = new Version(number);
        }

        internal VersionData VersionData => Data.Versions.FirstOrDefault(v => v.Language == Language && v.Number == Version.Number);

        public ID ID => Data.Id;

        public string Name => Data.Name;

        public ID TemplateID => Data.TemplateId;

        public Language Language { get; }

        public Version Version { get; }

        public ItemPath Paths => new ItemPath { FullPath = Data.Path };

        public FieldCollection Fields => new FieldCollection(this);

        public ItemVersions Versions => new ItemVersions(this);

        /// <summary>
        /// Empty for a field with no value; a write to a version that does not exist is dropped.
        /// </summary>
        public string this[ID fieldId]
        {
            get
            {
                string value = null;
                VersionData?.Values.TryGetValue(fieldId, out value);
                return value ?? string.Empty;
            }
            // Writes at once, with or without an EditContext; the host's item throws when a field
            // is set while it is not being edited.
            set
            {
                var versionData = VersionData;
                if (versionData != null)
                {
                    versionData.Values[fieldId] = value;
                }
            }
        }

        public IEnumerable<Item> GetChildren(ChildListOptions options) => Data.Children.Select(child => Data.Database.GetItem(child.Id, Language));
    }

    public class ItemPath
    {
        public string FullPath { get; set; }
    }

    public class ItemVersions
    {
        private readonly Item _item;

        internal ItemVersions(Item item)
        {
            _item = item;
        }

        public Item[] GetVersions() => _item.Data.Versions.Where(v => v.Language == _item.Language).OrderBy(v => v.Number)
            .Select(v => new Item(_item.Data, _item.Language, v.Number)).ToArray();

        /// <summary>
        /// Adds the next number in the item's language, copying this version's values.
        /// </summary>
        public Item AddVersion()
        {
            var number = _item.Data.LatestNumber(_item.Language) + 1;
            var values = new Dictionary<ID, string>(_item.VersionData?.Values ?? new Dictionary<ID, string>());
            values[Item.CreatedFieldId] = values[Item.UpdatedFieldId] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            _item.Data.Versions.Add(new VersionData(_item.Language, number, values));
            return new Item(_item.Data, _item.Language, number);
        }

        public void RemoveVersion() => _item.Data.Versions.Remove(_item.VersionData);
    }

    /// <summary>
    /// Saving on dispose stamps the updated date, writes an audit line and raises item:saved.
    /// </summary>
    public class EditContext : IDisposable
    {
        private readonly Item _item;

        /// <summary>
        /// Nothing happens on construction here, while the host's EditContext puts the item into
        /// editing at this point.
        /// </summary>
        public EditContext(Item item)
        {
            _item = item;
        }

        public void Dispose()
        {
            _item[Item.UpdatedFieldId] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Console.WriteLine($"AUDIT ({Context.GetUserName()}): Save item {_item.Paths.FullPath}, language: {_item.Language.Name}, version: {_item.Version.Number}");
            Event.RaiseEvent("item:saved", _item);
        }
    }
}

namespace Sitecore.Data.Fields
{
    public class Field
    {
        public ID ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The template's fields and the standard __Created and __Updated, with this version's values.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        private readonly Item _item;

        internal FieldCollection(Item item)
        {
            _item = item;
        }

        /// <summary>
        /// Does nothing here, since enumeration already yields every field listed below; the host's
        /// ReadAll makes enumeration include the template fields that have no value, standard
        /// fields among them.
        /// </summary>
        public void ReadAll()
        {
        }

        public IEnumerator<Field> GetEnumerator() => _item.Data.Fields
            .Concat(new[] { (Item.CreatedFieldId, "__Created"), (Item.UpdatedFieldId, "__Updated") })
            .Select(field => new Field { ID = field.Item1, Name = field.Item2, Value = _item[field.Item1] }).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Sitecore.Data.Managers
{
    public static class LanguageManager
    {
        /// <summary>
        /// The languages a database defines: the children of /sitecore/system/Languages.
        /// </summary>
        public static IEnumerable<Language> GetLanguages(Database database) =>
            database.GetItem("/sitecore/system/Languages")?.GetChildren(ChildListOptions.AllowReuse).Select(item => new Language(item.Name)) ?? Enumerable.Empty<Language>();
    }
}

namespace Sitecore.Collections
{
    public enum ChildListOptions
    {
        AllowReuse
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        internal Language(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Always the DefaultLanguage setting, falling back to en; the host gives the context
        /// language, which can differ per request.
        /// </summary>
        public static Language Current => new Language(Settings.DefaultLanguage);

        /// <summary>
        /// Accepts the culture names that the runtime knows.
        /// </summary>
        public static bool TryParse(string name, out Language language)
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(name);
                language = culture.Name.Length == 0 ? null : new Language(culture.Name);
            }
            catch (CultureNotFoundException)
            {
                language = null;
            }

            return language != null;
        }

        public string GetDisplayName() => CultureInfo.GetCultureInfo(Name).DisplayName;

        public override bool Equals(object obj) => obj is Language other && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);

        public static bool operator ==(Language left, Language right) => Equals(left, right);

        public static bool operator !=(Language left, Language right) => !Equals(left, right);
    }
}
