using System;
using System.Linq;

namespace Melvolin.ManagedClient
{
    /// <summary>
    ///     ServiceId handling which is valid irrespective of whether a short (10 byte) or long (20 byte) ID is used
    /// </summary>
    [Serializable]
    public class ServiceId : IComparable, IEquatable<ServiceId>
    {
        /// <summary>
        ///     determines if Id is short
        /// </summary>
        private readonly bool _displayShort;

        /// <summary>
        /// Stored normalised: upper case, letters and digits only, 10 or 20 characters, or 10 when
        /// shortened by the constructor.
        /// </summary>
        private string _id;

        /// <summary>
        /// ctor for derived class
        /// </summary>
        public ServiceId()
        {
        }

        /// <summary>
        /// conversion from string, keeps the full id
        /// </summary>
        /// <param name="id"></param>
        public static implicit operator ServiceId(string id)
        {
            // A string converts implicitly while keeping the full id, unlike the constructor,
            // which shortens by default.
            return new ServiceId(id, false);
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="id">long or short ID</param>
        /// <param name="displayShort">ShortId in ToString</param>
        public ServiceId(string id, bool displayShort = true)
        {
            _displayShort = displayShort;
            // Normalising comes before shortening, so separators and lower case in pretty-printed
            // input such as "ab-cdef..." do not count toward the ten characters. Input with fewer
            // than ten valid characters makes Substring throw when shortening.
            id = NormalizeServiceId(id);
            if (_displayShort)
            {
                id = id.Substring(0, 10);
            }

            Id = id;
        }

        /// <summary>
        /// Copies the fields directly and skips validation, since the source instance was already
        /// validated.
        /// </summary>
        public ServiceId(ServiceId id)
        {
            _id = id._id;
            _displayShort = id._displayShort;
        }

        internal bool IsShort
        {
            // The limit of 11 rather than 10 also treats an 11-character value as short.
            get { return _id.Length <= 11; }
        }
        /// <summary>
        ///     raw binary value of ServiceId (uncoded)
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                // Every assignment is validated, so a public set cannot store an id of the wrong
                // length or with a bad checksum.
                if (!IsValidId(value))
                {
                    throw new ArgumentException("Id '" + value + "' is an invalid ServiceId");
                }
                _id = value;
            }
        }

        /// <summary>
        ///     short-form of ServiceId according to settings in ctor
        /// </summary>
        public string ShortId
        {
            get
            {
                // Pretty printing uses only the first ten characters, so both branches print the
                // same "XX-XXXXXXXX" form.
                return PrettyPrintServiceId(_displayShort ? ShortServiceId(_id) : Id);
            }
        }

        /// <summary>
        ///     uncoded binary value of short ServiceId
        /// </summary>
        internal string ShortRawId
        {
            get
            {
                return ShortServiceId(_id);
            }
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }
            if (!(obj is ServiceId))
            {
                return -1;
            }

            // The comparison is reversed (other against this), which gives descending order; a
            // null or foreign object sorts as -1.
            return ((ServiceId)obj)._id.CompareTo(_id);
        }

        public bool Equals(ServiceId other)
        {
            // Equality compares only the pretty-printed first ten characters, so a long id and its
            // short form are equal, and GetHashCode hashes the same text. A null argument throws.
            return (other.ToString().CompareTo(ToString()) == 0);
        }

        /// <summary>
        ///     determines if a given id is valid
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool IsValidId(string id)
        {
            id = NormalizeServiceId(id);
            // Only 10 or 20 characters are accepted; short ids carry no checksum, and only long
            // ids are checked.
            if ((id.Length != 20) && (id.Length != 10))
            {
                return false;
            }

            return (id.Length == 10) || MelvolinClient.CheckRegistrationId(id);
        }

        /// <summary>
        ///     normalized service id
        /// </summary>
        /// <param name="id">any original service id format starting from short without checksum to long pretty printed format</param>
        /// <returns>normalized id</returns>
        private static string NormalizeServiceId(string id)
        {
            // Keeps only ASCII letters and digits after upper-casing, so "ab-12 cd" becomes
            // "AB12CD". A null input throws.
            var sUpper = id.ToUpperInvariant();
            var sResult = "";
            for (var i = 0; i < sUpper.Length; i++)
            {
                var ch = sUpper[i];
                if (((ch >= '0') && (ch <= '9')) ||
                    ((ch >= 'A') && (ch <= 'Z')))
                {
                    sResult += ch.ToString();
                }
            }

            return sResult;
        }

        internal static string PrettyPrintServiceId(string id)
        {
            id = id.Replace("-", "");
            // Needs at least ten characters after the hyphens are removed; "ABCDEFGHIJ" becomes
            // "AB-CDEFGHIJ".
            return id.Substring(0, 2) + "-" + id.Substring(2, 8);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ServiceId))
            {
                return false;
            }
            return Equals((ServiceId)obj);
        }

        public override int GetHashCode()
        {
            if (_id == null)
            {
                return 0;
            }

            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return PrettyPrintServiceId(_id);
        }

        /// <summary>
        ///     short id
        /// </summary>
        /// <returns></returns>
        private static string ShortServiceId(string id)
        {
            return NormalizeServiceId(id).Substring(0, 10);
        }
    }
}
