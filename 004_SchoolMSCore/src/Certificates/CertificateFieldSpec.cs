/*
 * Describes, for each certificate type, the list of inputs the certificate screen asks for. Each
 * input is keyed by a string constant that also indexes the string-to-string fields dictionary.
 * For looks up the list for a type. EncodeFeeItems and DecodeFeeItems pack fee lines into one
 * string so they fit that dictionary. Each spec pairs a key with a label and three flags, all off
 * unless set.
 */
namespace SchoolMS.Core.Certificates;

/// <summary>
/// One input the user fills on the certificate screen.
/// </summary>
public sealed record CertificateFieldSpec(string Key, string Label, bool Required = false, bool Multiline = false, bool Hidden = false);

/// <summary>
/// The inputs each certificate type asks for. One spec each, so the screen and the writer agree on the inputs.
/// </summary>
public static class CertificateFields
    {
        /// <summary>
        /// The string values, not the constant names, are what the specs carry as keys. Two
        /// constants with the same value would address the same entry, and one key shared by
        /// several arrays names the same value for every type that uses it.
        /// </summary>
        public const string Name = "name";
        public const string Father = "father";
        public const string Mother = "mother";
        public const string Gender = "gender";
        public const string DateOfBirth = "dob";
        public const string DateOfBirthWords = "dobWords";
        public const string AdmissionNo = "admissionNo";
        public const string ClassSection = "classSection";
        public const string Session = "session";
        public const string Purpose = "purpose";
        public const string Conduct = "conduct";
        public const string Remarks = "remarks";
        public const string StudiedFrom = "studiedFrom";
        public const string FeeItems = "feeItems";
        public const string FeeTotal = "feeTotal";
        public const string Nationality = "nationality";
        public const string Category = "category";
        public const string FirstAdmission = "firstAdmission";
        public const string LastClass = "lastClass";
        public const string Failed = "failed";
        public const string Subjects = "subjects";
        public const string LastExam = "lastExam";
        public const string Promotion = "promotion";
        public const string FeesPaidUpTo = "feesPaidUpTo";
        public const string Concession = "concession";
        public const string WorkingDays = "workingDays";
        public const string PresentDays = "presentDays";
        public const string Activities = "activities";
        public const string ApplicationDate = "applicationDate";
        public const string LeavingDate = "leavingDate";
        public const string Reason = "reason";

        /// <summary>How a fields dictionary — string to string — carries fee lines and their total.</summary>
        public static string EncodeFeeItems(IEnumerable<(string Description, Money Amount)> items) =>
            string.Join("\n", items.Select(i => $"{i.Description.Replace('\t', ' ').Replace('\n', ' ')}\t{i.Amount.Paise}"));

        /// <summary>
        /// Reverses EncodeFeeItems. Each non-empty line is split on tab and kept only when it has
        /// exactly two parts and the second parses as a whole number of paise; anything else is
        /// dropped without error. For example, "Tuition\t150000\nbad line" gives one item: Tuition
        /// at 150000 paise. Encoding replaces tabs and newlines inside descriptions with spaces,
        /// which keeps each item to one line of two parts. Empty text gives an empty list.
        /// </summary>
        public static List<(string Description, Money Amount)> DecodeFeeItems(string text) =>
            text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Where(p => p.Length == 2 && long.TryParse(p[1], out _))
                .Select(p => (p[0], new Money(long.Parse(p[1]))))
                .ToList();

        /// <summary>
        /// The inputs of the transfer certificate, so an operator fills a list rather than reading a sentence.
        /// </summary>
        public static readonly CertificateFieldSpec[] Transfer =
        [
            new(Name, "Name of the pupil", Required: true),
            new(Mother, "Mother's name"),
            new(Father, "Father's / guardian's name"),
            new(Nationality, "Nationality"),
            new(Category, "Whether the pupil belongs to SC / ST / OBC category"),
            new(DateOfBirth, "Date of birth according to the admission register (in figures)"),
            new(DateOfBirthWords, "Date of birth (in words)"),
            new(FirstAdmission, "Date of first admission in the school, with class"),
            new(LastClass, "Class in which the pupil last studied (in figures and words)", Required: true),
            new(LastExam, "School / board annual examination last taken, with result"),
            new(Failed, "Whether failed; if so, once or twice in the same class"),
            new(Subjects, "Subjects studied", Multiline: true),
            new(Promotion, "Whether qualified for promotion to the higher class; if so, to which class"),
            new(FeesPaidUpTo, "Month up to which the pupil has paid school dues"),
            new(Concession, "Any fee concession availed; if so, the nature of such concession"),
            new(WorkingDays, "Total number of working days"),
            new(PresentDays, "Total number of working days present"),
            new(Activities, "Games played or extracurricular activities taken part in"),
            new(Conduct, "General conduct"),
            new(ApplicationDate, "Date of application for the certificate"),
            new(LeavingDate, "Date on which the pupil's name was struck off the rolls", Required: true),
            new(Reason, "Reason for leaving the school", Required: true),
            new(Remarks, "Any other remarks", Multiline: true)
        ];

        /// <summary>
        /// Gender is marked Hidden here and in the character and fee sets. The transfer set has no
        /// gender input at all.
        /// </summary>
        public static readonly CertificateFieldSpec[] Bonafide =
        [
            new(Name, "Student's name", Required: true),
            new(Father, "Father's / guardian's name"),
            new(Gender, "Gender", Hidden: true),
            new(AdmissionNo, "Admission no.", Required: true),
            new(ClassSection, "Class", Required: true),
            new(Session, "Session", Required: true),
            new(DateOfBirth, "Date of birth"),
            new(Purpose, "Purpose (printed on the certificate)", Multiline: true)
        ];

        /// <summary>
        /// ClassSection appears here under the label "Last class", so the same key holds the class
        /// on the bonafide and fee certificates and the last class on this one. Conduct is required
        /// here but optional on the transfer certificate.
        /// </summary>
        public static readonly CertificateFieldSpec[] Character =
        [
            new(Name, "Student's name", Required: true),
            new(Father, "Father's / guardian's name"),
            new(Gender, "Gender", Hidden: true),
            new(AdmissionNo, "Admission no.", Required: true),
            new(StudiedFrom, "Studied in this school (e.g. 2019-20 to 2026-27)"),
            new(ClassSection, "Last class", Required: true),
            new(Conduct, "Conduct and character", Required: true),
            new(Remarks, "Remarks", Multiline: true)
        ];

        /// <summary>
        /// FeeItems holds the text that EncodeFeeItems produces, so its value is read back as a
        /// list with DecodeFeeItems, not as plain text. Both FeeItems and FeeTotal are Hidden.
        /// </summary>
        public static readonly CertificateFieldSpec[] Fee =
        [
            new(Name, "Student's name", Required: true),
            new(Father, "Father's / guardian's name"),
            new(Gender, "Gender", Hidden: true),
            new(AdmissionNo, "Admission no.", Required: true),
            new(ClassSection, "Class", Required: true),
            new(Session, "Session", Required: true),
            new(FeeItems, "Fees paid", Hidden: true),
            new(FeeTotal, "Total paid", Hidden: true),
            new(Purpose, "Purpose (e.g. income tax)", Multiline: true)
        ];

        /// <summary>
        /// Returns the shared static arrays themselves, typed as read-only lists. A type with no
        /// set, such as an enum value outside these four, gets an empty list rather than null.
        /// </summary>
        public static IReadOnlyList<CertificateFieldSpec> For(CertificateType type) => type switch
        {
            CertificateType.Transfer => Transfer,
            CertificateType.Bonafide => Bonafide,
            CertificateType.Character => Character,
            CertificateType.Fee => Fee,
            _ => Array.Empty<CertificateFieldSpec>()
        };
    }
