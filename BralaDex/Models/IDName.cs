/*
 * Keeps one shared, ordered list of named items per IDNameTypes value and fills four of them from
 * enum members when the type is initialized. Each item's display name is the resource string keyed
 * by its enum abbreviation, or the abbreviation itself when no resource is found. Constructing an
 * IDName appends it to its type's list and gives it the list's size as its ID, so IDs are
 * positions. FindItem and the equality helpers look items up by name or abbreviation, while
 * GetEnumeratorValue and CorrespondTo map an item back to its enum member.
 */
using BralaDex.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BralaDex.Models
{
    public class IDName : IComparable
    {
        /// <summary>
        /// Indexed by the numeric value of IDNameTypes, with one collection per type created in the
        /// static constructor.
        /// </summary>
        private static List<ObservableCollection<IDName>> m_ararinItems;

        private IDNameTypes? m_intType;
        private int? m_nID;
        private string m_strName;
        private string m_strAbbreviation;

        public static ObservableCollection<IDName> Rains
        {
            get
            {
                return GetItems(IDNameTypes.Rain);
            }
        }
        public static ObservableCollection<IDName> StructuralTypes
        {
            get
            {
                return GetItems(IDNameTypes.StructuralType);
            }
        }
        public static ObservableCollection<IDName> SystemsOfUnits
        {
            get
            {
                return GetItems(IDNameTypes.SystemOfUnits);
            }
        }
        public static ObservableCollection<IDName> TagTypes
        {
            get
            {
                return GetItems(IDNameTypes.TagType);
            }
        }

        /// <summary>
        /// The nullable fields are always set by the only constructor, so .Value does not throw.
        /// </summary>
        public IDNameTypes IDNameType { get { return m_intType.Value; } }
        public int ID { get { return m_nID.Value; } }
        public string Name { get { return m_strName; } }
        public string Abbreviation { get { return m_strAbbreviation; } }

        private ObservableCollection<IDName> SameTypeItems { get => GetItems(m_intType.Value); }

        /// <summary>
        /// The collections must exist before FillEnum runs, because each new IDName adds itself to
        /// its type's list. The Impregnation list stays empty here.
        /// </summary>
        static IDName()
        {
            m_ararinItems = new List<ObservableCollection<IDName>>((int)IDNameTypes.Count);
            for (int nType = 0; nType < (int)IDNameTypes.Count; ++nType)
            {
                m_ararinItems.Add(new ObservableCollection<IDName>());
            }

            FillEnum<Rains>(IDNameTypes.Rain);
            FillEnum<StructuralTypes>(IDNameTypes.StructuralType);
            FillEnum<SystemsOfUnits>(IDNameTypes.SystemOfUnits);
            FillEnum<TagTypes>(IDNameTypes.TagType);
        }
        public IDName(IDNameTypes p_intType, string p_strName, string p_strAbbreviation = null)
        {
            m_intType = p_intType;
            // The ID is the count before adding, so IDs run 0, 1, 2 in creation order within a
            // type.
            m_nID = SameTypeItems.Count;
            m_strName = p_strName;
            m_strAbbreviation = p_strAbbreviation;

            // Registration is a side effect of construction: every instance stays in the shared
            // list, even one the caller discards.
            SameTypeItems.Add(this);
        }

        public override string ToString()
        {
            return Name;
        }

        public enum IDNameTypes
        {
            Rain = 0,
            StructuralType = 1,
            Impregnation = 2,
            SystemOfUnits = 3,
            TagType = 4,

            Count,
        }

        public static ObservableCollection<IDName> GetItems(IDNameTypes p_intType)
        {
            return m_ararinItems[(int)p_intType];
        }

        public enum FindTypes
        {
            Both = 0,
            Name = 1,
            Abbreviation = 2,
        }

        public static IDName FindItem(IDNameTypes p_intType, string p_strNameOrAbbreviation, FindTypes p_ftFindType = FindTypes.Both)
        {
            return FindItem(GetItems(p_intType), p_strNameOrAbbreviation, p_ftFindType);
        }
        /// <summary>
        /// A null list gives null. Items are tested in list order and the first match is returned;
        /// Both tries the abbreviation before the name.
        /// </summary>
        public static IDName FindItem(ObservableCollection<IDName> p_arinList, string p_strValue, FindTypes p_ftFindType = FindTypes.Both)
        {
            if (p_arinList == null)
                return null;

            switch (p_ftFindType)
            {
                case FindTypes.Both:
                    return p_arinList.FirstOrDefault(X => X.NameOrAbbreviationEquals(p_strValue));
                case FindTypes.Name:
                    return p_arinList.FirstOrDefault(X => X.NameEquals(p_strValue));
                case FindTypes.Abbreviation:
                    return p_arinList.FirstOrDefault(X => X.AbbreviationEquals(p_strValue));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds keys such as "Rains_Strong" from the enum type name and member name; these are
        /// both the resource keys and the abbreviations.
        /// </summary>
        public static string GetEnumAbbreviation(object p_objValue)
        {
            return string.Format("{0}_{1}", p_objValue.GetType().Name, p_objValue.ToString());
        }

        /// <summary>
        /// An item with an empty or null name matches only an empty or null query; otherwise the
        /// comparison ignores case under the current culture.
        /// </summary>
        public bool NameEquals(string p_strValue)
        {
            if (string.IsNullOrEmpty(Name))
            {
                return string.IsNullOrEmpty(p_strValue);
            }

            return Name.Equals(p_strValue, StringComparison.CurrentCultureIgnoreCase);
        }
        public bool AbbreviationEquals(string p_strValue)
        {
            if (string.IsNullOrEmpty(Abbreviation))
            {
                return string.IsNullOrEmpty(p_strValue);
            }

            return Abbreviation.Equals(p_strValue, StringComparison.CurrentCultureIgnoreCase);
        }
        public bool NameOrAbbreviationEquals(string p_strValue)
        {
            if (AbbreviationEquals(p_strValue))
                return true;

            if (NameEquals(p_strValue))
                return true;

            return false;
        }

        public T GetEnumeratorValue<T>()
        {
            // Unlike AbbreviationEquals, this comparison is exact and case-sensitive, and
            // Abbreviation must not be null. With no match the result is default(T), which is the
            // zero value for an enum.
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                if (Abbreviation.Equals(GetEnumAbbreviation(item)))
                {
                    return item;
                }
            }

            return default(T);
        }

        public bool CorrespondTo(Enum p_eValue)
        {
            return AbbreviationEquals(GetEnumAbbreviation(p_eValue));
        }

        private static void FillEnum<T>(IDNameTypes p_intType)
        {
            foreach (var enumeratorValue in Enum.GetValues(typeof(T)))
            {
                // The Count sentinel members are not real entries, so they get no item.
                if (!enumeratorValue.ToString().Equals("Count"))
                {
                    string strAbrv = GetEnumAbbreviation(enumeratorValue);
                    string strValue = Resources.ResourceManager.GetString(strAbrv);

                    if (string.IsNullOrEmpty(strValue))
                    {
                        strValue = strAbrv;
                    }

                    // The constructor registers the item, so the result need not be kept.
                    new IDName(p_intType, strValue, strAbrv);
                }
            }
        }

        public int CompareTo(object p_objValue)
        {
            // Compares against the other object's ToString, which for an IDName is its Name, using
            // culture-sensitive ordering; a null argument throws.
            return this.Name.CompareTo(p_objValue.ToString());
        }
    }
}
