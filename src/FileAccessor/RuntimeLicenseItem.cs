/*
 * Holds one license taken from a line of a license file and adds derived views: display texts for
 * kind and type, permanence, expiry, and a version without its leading marker. Value equality
 * through ==, != and Equals compares the descriptive fields of two valid items, while GetHashCode
 * hashes the raw line with its whitespace removed. ExpirationDate feeds IsPermanent, IsExpired and
 * the date comparisons. It is parsed with en-US formats, and the expiry result is cached in
 * isExpired. IsOtherIdenticalButStronger and UpdateContent let a caller decide whether another
 * item for the same resource should replace this one, and then copy its content into this
 * instance.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class RuntimeLicenseItem
    {
        public enum LicenseKind
        {
            Undefined,
            Full,
            Evaluation,
        }

        public enum LicenseType
        {
            Undefined,
            Wibu,
            FlexNet,
            Free,
        }

        public bool Valid { get; set; }
        public string LicenseFileLine { get; set; }
        public string LicenseFileLineNoWhiteSpace
        {
            // The \s pattern removes spaces, tabs and line breaks anywhere in the line, not only
            // at the ends.
            get { return Regex.Replace(this.LicenseFileLine, @"\s", ""); }
        }
        public string Name { get; set; }
        public LicenseKind Kind { get; set; }
        public string KindAsString
        {
            get
            {
                // Undefined and any unmapped enum value both log the source line and return the
                // same fixed text, so the caller always gets a displayable string.
                switch (Kind)
                {
                    case LicenseKind.Full:
                        return "Full";
                    case LicenseKind.Evaluation:
                        return "Evaluation";
                    case LicenseKind.Undefined:
                        MessageHandler.Instance.WriteToLog(String.Format("Unknown license kind (undefined): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        MessageHandler.Instance.WriteToLog(String.Format("Unknown license kind (default): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }

        public LicenseType Type { get; set; }
        public string TypeAsString
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.FlexNet:
                        return "FlexNet";
                    case LicenseType.Free:
                        return "Free License";
                    case LicenseType.Wibu:
                        return "WIBU";
                    case LicenseType.Undefined:
                        MessageHandler.Instance.WriteToLog(String.Format("Unknown license type (undefined): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        MessageHandler.Instance.WriteToLog(String.Format("Unknown license type (default): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }

        /// <summary>
        /// Each flag tests a single LicenseType value, so an Undefined type makes all three false.
        /// </summary>
        public bool IsNetworkLicense { get { return this.Type == LicenseType.FlexNet; } }
        public bool IsNodeLicense { get { return this.Type == LicenseType.Wibu; } }
        public bool IsFreeLicense { get { return this.Type == LicenseType.Free; } }

        public string ExpirationDate { get; set; }    // e.g. "2013/06/09", 12:00:00", or "n/a"
        /// <summary>
        /// Only an empty or whitespace date counts as permanent. A text such as "n/a" is not
        /// permanent, fails to parse, and therefore counts as expired in IsExpired.
        /// </summary>
        public bool IsPermanent { get { return string.IsNullOrWhiteSpace(this.ExpirationDate); } }

        public string DongleNumber { get; set; }
        public string Version { get; set; }
        public string TrimmedVersion
        {
            get
            {
                // The check ignores case: "VS 5.1" becomes "5.1" and "Vs5" becomes "5". Any other
                // value is returned as is, without trimming.
                if (this.Version.ToLower().StartsWith("vs"))
                {
                    return this.Version.Substring(2).Trim();
                }
                return this.Version;
            }
        }

        public string Info { get; set; }

        public bool IsActive { get; set; }

        #region Equality

        public static bool operator !=(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            return !IsIdenticalByValue(a, b);
        }
        public static bool operator ==(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            return IsIdenticalByValue(a, b);
        }

        /// <summary>
        /// Shared by ==, != and Equals. Two distinct items are equal only if both are Valid and
        /// their Name, Version, Type, ExpirationDate, DongleNumber and Info match. Kind, IsActive
        /// and LicenseFileLine are not compared.
        /// </summary>
        private static bool IsIdenticalByValue(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }
            // The casts to object make these null tests compare references instead of recursing
            // into the overloaded ==.
            if ((object)a == null || (object)b == null)
            {
                return false;
            }

            if (!(a.Valid && b.Valid)) return false;
            if (a.Name != b.Name) return false;
            if (a.Version != b.Version) return false;
            if (a.Type != b.Type) return false;
            if (a.ExpirationDate != b.ExpirationDate) return false;
            if (a.DongleNumber != b.DongleNumber) return false;
            if (a.Version != b.Version) return false;
            if (a.Info != b.Info) return false;
            return true;
        }

        /// <summary>
        /// Checks if two Licenses are for the same license resource.
        /// Feature, Version and DongleID must be identical.
        /// Expiration date must be different.
        /// </summary>
        /// <param name="other"></param>
        /// <returns>True if both License items are the same except the passed compare item has a greater ExpirationDate.
        /// False otherwise.</returns>
        public bool IsOtherIdenticalButStronger(RuntimeLicenseItem other)
        {
            // A permanent item can never be outdone, so it reports false before any other check.
            if (this.IsPermanent) return false;
            // This goes through the overloaded ==, which returns true here only for a null other,
            // because ReferenceEquals(null, null) holds.
            if (other == null) return false;
            if (!other.Valid) return false;

            if (this.Name != other.Name) return false;
            if (this.Version != other.Version) return false;
            if (this.Type != other.Type) return false;
            // Equal expiration texts mean neither item is stronger.
            if (this.ExpirationDate == other.ExpirationDate) return false;
            if (this.DongleNumber != other.DongleNumber) return false;
            if (this.Version != other.Version) return false;

            // At this point this item has a date. An other without a date never expires and wins,
            // and an expired other never wins.
            if (other.IsPermanent) return true;
            if (other.IsExpired) return false;

            var thisMaybeDate = this.ExpirationDateToDateTime();
            var otherMaybeDate = other.ExpirationDateToDateTime();

            // Example: if this item expires earlier than other and other is not yet expired, the
            // comparison yields true. If other expires earlier, it yields false.
            if (thisMaybeDate.HasValue && otherMaybeDate.HasValue)
            {
                DateTime thisExpirationDate = thisMaybeDate.GetValueOrDefault();
                DateTime otherExpirationDate = otherMaybeDate.GetValueOrDefault();

                return thisExpirationDate < otherExpirationDate;
            }
            // Reached only when at least one date failed to parse. Each failing side is logged,
            // and the answer is false.
            if (!thisMaybeDate.HasValue)
            {
                MessageHandler.Instance.WriteToLog(String.Format("Stronger this: Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
            }
            if (!otherMaybeDate.HasValue)
            {
                MessageHandler.Instance.WriteToLog(String.Format("Stronger other: Failed parsing expiration date: '{0}', '{1}'", other.ExpirationDate, other.LicenseFileLine), true);
            }
            return false;
        }

        /// <summary>
        /// Hashing the line without whitespace means lines that differ only in spacing get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.LicenseFileLineNoWhiteSpace.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // If parameter is null, return false.
            if (obj == null) return false;

            // If parameter cannot be cast to LicenseItem return false.
            if ((obj as RuntimeLicenseItem) == null) return false;

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            var p = obj as RuntimeLicenseItem;
            return IsIdenticalByValue(this, p);
        }

        #endregion Equality

        /// <summary>
        /// Caches IsExpired after its first evaluation, and null means not yet computed.
        /// UpdateContent overwrites it, but setting ExpirationDate directly does not reset it.
        /// </summary>
        private bool? isExpired = null;

        /// <summary>
        /// null if not parsable, otherwise value from parsing string in ExpirationDate property.
        /// </summary>
        public DateTime? ExpirationDateAsDateTime
        {
            get
            {
                return ExpirationDateToDateTime();
            }
        }

        /// <summary>
        /// 2013/06/09, 12:00:00. null if parsing failed or empty.
        /// </summary>
        private DateTime? ExpirationDateToDateTime()
        {
            /* to calculate a DateTime the culture just does not matter i.e.
             * if English style is used in German OS platform and vice versa;
             * therefore the US English culture is used here;
             * "US English" or "en-US" would also work as culture info can be specified by name */
            DateTime? result = null;
            if (!string.IsNullOrWhiteSpace(this.ExpirationDate))
            {
                DateTime resultDateAndTime;
                var dateTimeFormat = System.Globalization.CultureInfo.GetCultureInfo("en-US").DateTimeFormat;

                // AllowWhiteSpaces accepts leading, trailing and extra inner spaces in the date
                // text.
                if (DateTime.TryParse(this.ExpirationDate, dateTimeFormat, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out resultDateAndTime))
                {
                    result = resultDateAndTime;
                }
                else
                {
                    MessageHandler.Instance.WriteToLog(String.Format("Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
                }
            }
            return result;
        }

        public bool IsExpired
        {
            get
            {
                // An empty date means permanent, so the item is never expired and nothing is
                // cached.
                if (string.IsNullOrWhiteSpace(this.ExpirationDate)) return false;

                if (!this.isExpired.HasValue)
                {
                    var maybeDate = this.ExpirationDateToDateTime();
                    if (maybeDate.HasValue)
                    {
                        // Compares against the local current time once. The stored result is
                        // returned on later reads until UpdateContent replaces it.
                        this.isExpired = (maybeDate.HasValue) ? ((maybeDate.GetValueOrDefault() < DateTime.Now)) : false;
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLog(String.Format("Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
                        // An unparsable date is treated as expired and cached as such.
                        this.isExpired = true;
                    }
                }
                return this.isExpired.Value;
            }
        }

        /// <summary>
        /// Copies the new item's content into this instance only when Type, DongleNumber and
        /// Version match and the new item is Valid; Name may differ. Valid, DongleNumber and
        /// IsActive are never copied. This same instance is returned in both cases, so callers can
        /// reassign the result without checking which branch ran.
        /// </summary>
        internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem newItem)
        {
            bool replace = true;
            if (replace && this.Type != newItem.Type) replace = false;
            if (replace && this.DongleNumber != newItem.DongleNumber) replace = false;
            if (replace && this.Version != newItem.Version) replace = false;
            if (replace && !newItem.Valid) replace = false;

            if (replace)
            {
                this.LicenseFileLine = newItem.LicenseFileLine;
                this.Name = newItem.Name;
                this.Kind = newItem.Kind;
                this.Type = newItem.Type;
                this.ExpirationDate = newItem.ExpirationDate;
                this.Version = newItem.Version;
                this.Info = newItem.Info;
                // Reading newItem.IsExpired evaluates and caches newItem's expiry, and this item
                // takes over that result instead of recomputing it from the copied date.
                this.isExpired = newItem.IsExpired;
            }
            return this;
        }
    }
}
