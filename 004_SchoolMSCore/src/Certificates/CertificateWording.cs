using SchoolMS.Core.Students;

namespace SchoolMS.Core.Certificates;

/// <summary>
/// The words a certificate uses that depend on the pupil's gender, so a certificate never
/// says "son" of a girl or "his" of a pupil whose gender is unknown.
/// </summary>
public static class CertificateWording
    {
        /// <summary>"son", "daughter" — used for father and for mother alike.</summary>
        public static string Relation(string gender)
        {
            // An unset or unrecognised gender gives "ward", which reads correctly after either
            // parent's name.
            Gender? parsed = Parse(gender);
            return parsed == Gender.Male ? "son" : parsed == Gender.Female ? "daughter" : "ward";
        }

        /// <summary>"his", "her" — used for the pupil.</summary>
        public static string Possessive(string gender)
        {
            // Unknown gender falls back to "their", so the sentence never guesses a gender.
            Gender? parsed = Parse(gender);
            return parsed == Gender.Male ? "his" : parsed == Gender.Female ? "her" : "their";
        }

        /// A stored gender that is unrecognised reads as neither — never as one of the two.
        private static Gender? Parse(string gender) => Enum.TryParse<Gender>(gender, out var g) ? g : null;
    }
