/*
 * Holds one uploaded file's details as read from JSON, and tells bound listeners when a value
 * changes. Each property setter stores a value under its JSON key and raises PropertyChanged
 * through OnPropertyChanged. Some setters also raise notifications for computed properties that
 * depend on them: Name and Thumbs affect Thumbnail, and Uploaded affects UploadedString. Equality
 * and hashing depend only on ID, so two instances with the same ID count as one file in sets and
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Seldalix
{
    /// <summary>
    /// With opt-out serialization, Json.NET writes every public property, including the computed
    /// ones further down, unless a member is marked to be ignored.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class File : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// The event is kept in a private delegate field so that OnPropertyChanged can invoke it
        /// directly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChanged += value; }
            remove { propertyChanged -= value; }
        }


        private string name;

        [JsonProperty("name")]
        public string Name {
            get { return name; }
            set
            {
                // Assigning the same value returns early, so no change notification is raised for
                // it.
                if (string.Equals(name, value))
                {
                    return;
                }

                name = value;

                // Thumbnail is raised as well, because its fallback icon URL is built from the
                // extension of Name.
                OnPropertyChanged("Thumbnail");
                OnPropertyChanged("Name");
            }
        }

        private string href;

        [JsonProperty("href")]
        public string URL
        {
            get { return href; }
            set
            {
                if (string.Equals(href, value))
                {
                    return;
                }

                href = value;

                OnPropertyChanged("URL");
            }
        }

        private string type;

        [JsonProperty("type")]
        public string Type
        {
            get { return type; }
            set
            {
                if (string.Equals(type, value))
                {
                    return;
                }

                type = value;

                OnPropertyChanged("Type");
            }
        }


        private DateTime added;

        [JsonProperty("added")]
        public DateTime Uploaded
        {
            get { return added; }
            set
            {
                if (DateTime.Equals(added, value))
                {
                    return;
                }

                added = value;

                // UploadedString is built from Uploaded, so listeners bound to it must refresh
                // too.
                OnPropertyChanged("UploadedString");
                OnPropertyChanged("Uploaded");
            }
        }


        private string id;

        [JsonProperty("id")]
        public string ID
        {
            get { return id; }
            set
            {
                if (string.Equals(id, value))
                {
                    return;
                }

                id = value;

                OnPropertyChanged("ID");
            }
        }


        private int size;

        [JsonProperty("size")]
        public int Size
        {
            get { return size; }
            set
            {
                if (size == value)
                {
                    return;
                }

                size = value;

                OnPropertyChanged("Size");
            }
        }

        private Dictionary<string, string> thumbs;

        [JsonProperty("direct")]
        public Dictionary<string, string> Thumbs
        {
            get { return thumbs; }
            set
            {
                // Dictionary does not override Equals, so this compares references; a new
                // dictionary with identical entries still counts as a change.
                if (Equals(thumbs, value))
                {
                    return;
                }

                thumbs = value;

                // Thumbnail reads its preferred URL from this dictionary.
                OnPropertyChanged("Thumbnail");
                OnPropertyChanged("Thumbs");
            }
        }

        private int downloads;

        [JsonProperty("downloads")]
        public int Downloads
        {
            get { return downloads; }
            set
            {
                if (downloads == value)
                {
                    return;
                }

                downloads = value;

                OnPropertyChanged("Downloads");

            }
        }

        public string UploadedString
        {
            // Formats the date with DateTime's default ToString, so the output depends on the
            // current culture.
            get { return "Uploaded: " + Uploaded; }
        }

        public string StatusIcon
        {
            get { return "t"; }
        }

        public string StatusTooltip
        {
            get { return "Delete file"; }
        }

        public string Thumbnail
        {
            get
            {
                try
                {
                            // The "150x" entry is used when present; otherwise an icon is chosen
                            // by file type, so "report.pdf" produces a URL ending in
                            // "extension=.pdf", with the dot included.
                            if (Thumbs != null && Thumbs.ContainsKey("150x"))
                            {
                                return Thumbs["150x"];
                            }

                            string ext = System.IO.Path.GetExtension(Name);

                            return "https://apps.example/seldalix/assets/icons/index.php?extension=" + ext;
                    
                }
                catch (Exception)
                {
                }

                // Reached only if something above throws; the generic icon is returned instead of
                // an error.
                return "https://apps.example/seldalix/assets/icons/unknown.png";
            }
        }

        /// <summary>
        /// Only ID is compared, so two files whose IDs are both null are equal.
        /// </summary>
        protected bool Equals(File other)
        {
            return string.Equals(ID, other.ID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The runtime types must match exactly, so an instance of a subclass never equals a
            // base File.
            return obj.GetType() == GetType() && Equals((File) obj);
        }

        public override int GetHashCode()
        {
            // A null ID hashes to 0, which fits Equals treating all null-ID files as equal.
            if (ID == null) {
                return 0;
            }

            return ID.GetHashCode();
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
