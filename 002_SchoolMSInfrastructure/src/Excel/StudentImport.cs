/*
 * Checks each raw spreadsheet row for a student import and turns the rows that pass into new
 * students. Each row's errors are collected together, so one row can report several problems at
 * once. A failing row adds one issue per error, tagged with its sheet row number, and produces no
 * student. State shared across rows decides admission numbers: a counter for generated numbers and
 * a case-insensitive set of numbers already used in the sheet. The result bundles good rows and
 * issues, and `IsValid` accepts it only when both checks pass.
 */
using System.Globalization;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;
using SchoolMS.Core.Students;

namespace SchoolMS.Infrastructure.Excel;

public sealed record ImportValidation(
    IReadOnlyList<ValidatedImportRow> Rows,
    IReadOnlyList<ImportIssue> Issues)
{
    /// <summary>
    /// An empty sheet has no issues but is still not valid, because at least one good row is
    /// required.
    /// </summary>
    public bool IsValid => Issues.Count == 0 && Rows.Count > 0;
}

/// <summary>
/// Validates every row of an import and collects all problems found.
/// Blank admission numbers are allowed: the validator numbers those students itself.
/// </summary>
public static class StudentImportValidator
{
    public static ImportValidation Validate(
        IReadOnlyList<RawStudentRow> rows,
        IReadOnlyList<SchoolClass> classes,
        IReadOnlyList<Section> sections,
        IReadOnlySet<string> existingAdmissionNos,
        string admissionPrefix,
        long nextAdmissionNumber)
    {
        var issues = new List<ImportIssue>();
        var validated = new List<ValidatedImportRow>();
        // Case-insensitive, so "A10" in one row and "a10" in another count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The counter carries over between rows, so each generated number follows the last one
        // handed out. Example: with prefix "ADM", next number 5, and "ADM5" already in the school,
        // the first blank row gets "ADM6" and the next starts trying at 7.
        var counter = nextAdmissionNumber;

        foreach (var row in rows)
        {
            var errors = new List<string>();
            void Fail(string message) => errors.Add(message);

            var name = row["Name"];
            if (string.IsNullOrWhiteSpace(name)) Fail("Name is required");

            // Accepts enum names or numbers, but `IsDefined` rejects out-of-range numbers such as
            // "7". Otherwise it falls back to M/BOY/F/GIRL, and anything else becomes -1, which
            // fails the check below.
            var gender = Enum.TryParse<Gender>(row["Gender"], ignoreCase: true, out var g)
                && Enum.IsDefined(g)
                    ? g
                    : (row["Gender"].Trim().ToUpperInvariant() switch { "M" or "BOY" => Gender.Male, "F" or "GIRL" => Gender.Female, _ => (Gender)(-1) });
            if (!Enum.IsDefined(gender)) Fail("Gender must be Male, Female or Other");

            var schoolClass = classes.FirstOrDefault(c => string.Equals(c.Name, row["Class"].Trim(), StringComparison.OrdinalIgnoreCase));
            if (schoolClass is null) Fail($"Class '{row["Class"]}' does not exist");

            Section? section = null;
            // Sections are looked up only inside a class that was found, so a bad class does not
            // also cause a section error. A blank cell leaves the student placed at class level.
            if (!string.IsNullOrWhiteSpace(row["Section"]) && schoolClass is not null)
            {
                section = sections.FirstOrDefault(s => s.ClassId == schoolClass.Id
                    && string.Equals(s.Name, row["Section"].Trim(), StringComparison.OrdinalIgnoreCase));
                if (section is null) Fail($"Section '{row["Section"]}' does not exist in {schoolClass.Name}");
            }

            DateOnly? dob = null;
            if (!string.IsNullOrWhiteSpace(row["Date of Birth"]))
            {
                if (Formats.TryParseDate(row["Date of Birth"], out var parsed)) dob = parsed;
                else Fail($"Date of birth '{row["Date of Birth"]}' is not a valid date (use dd-mm-yyyy)");
            }

            // A blank cell means today. A bad date overwrites this default, but the row fails
            // anyway.
            var admissionDate = DateOnly.FromDateTime(DateTime.Today);
            if (!string.IsNullOrWhiteSpace(row["Admission Date"])
                && !Formats.TryParseDate(row["Admission Date"], out admissionDate))
                Fail($"Admission date '{row["Admission Date"]}' is not a valid date");

            int? roll = null;
            if (!string.IsNullOrWhiteSpace(row["Roll No"]))
            {
                // `NumberStyles.None` rejects signs, spaces and separators, and zero is rejected
                // too, all with the same message.
                if (int.TryParse(row["Roll No"], NumberStyles.None, CultureInfo.InvariantCulture, out var rn) && rn > 0) roll = rn;
                else Fail("Roll No must be a whole number");
            }

            // Non-digits are stripped, so "98765 43210" is checked as ten digits. An empty result
            // means no mobile was given.
            var mobile = Digits(row["Mobile"]);
            if (mobile.Length > 0 && !Formats.IsValidMobile(mobile)) Fail($"Mobile '{row["Mobile"]}' must be a 10-digit number");

            var aadhaar = Digits(row["Aadhaar"]);
            if (aadhaar.Length > 0 && !Formats.IsValidAadhaar(aadhaar)) Fail("Aadhaar must be 12 digits");

            var pin = Digits(row["PIN Code"]);
            if (pin.Length > 0 && !Formats.IsValidPincode(pin)) Fail("PIN code must be 6 digits");

            var admissionNo = row["Admission No"].Trim();
            if (admissionNo.Length == 0)
            {
                // Blank cell = generate one. Skip any number the school already uses.
                do { admissionNo = admissionPrefix + counter.ToString(CultureInfo.InvariantCulture); counter++; }
                while (existingAdmissionNos.Contains(admissionNo) || seen.Contains(admissionNo));
            }
            else if (existingAdmissionNos.Contains(admissionNo)) Fail($"Admission No '{admissionNo}' already exists in SchoolMS");
            // Generated numbers already avoid `seen`, so only typed-in numbers fail here,
            // including ones that repeat a number generated for an earlier row.
            if (!seen.Add(admissionNo)) Fail($"Admission No '{admissionNo}' appears more than once in the sheet");

            // A generated number is used up even when the row fails, so later rows do not reuse
            // it.
            if (errors.Count > 0)
            {
                issues.AddRange(errors.Select(e => new ImportIssue(row.RowNumber, e)));
                continue;
            }

            var student = new Student
            {
                AdmissionNo = admissionNo,
                AdmissionDate = admissionDate,
                Name = name!.Trim(),
                Gender = gender,
                DateOfBirth = dob,
                FatherName = row["Father Name"],
                MotherName = row["Mother Name"],
                Mobile = mobile,
                AltMobile = Digits(row["Alt Mobile"]),
                Email = row["Email"],
                Address = row["Address"],
                City = row["City"],
                State = row["State"],
                Pincode = pin,
                Category = Match(row["Category"], Student.Categories),
                Religion = Match(row["Religion"], Student.Religions),
                BloodGroup = Match(row["Blood Group"], Student.BloodGroups),
                Aadhaar = aadhaar,
                PreviousSchool = row["Previous School"]
            };

            // The placement label reads like "5 - A", or just the class name when no section is
            // given.
            var placement = section is null ? schoolClass!.Name : $"{schoolClass!.Name} - {section.Name}";
            validated.Add(new ValidatedImportRow(row.RowNumber, student, schoolClass!.Id, section?.Id, roll, placement));
        }

        return new ImportValidation(validated, issues);
    }

    private static string Digits(string value)
        => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Known values are returned in the list's own casing. Unknown values are kept, trimmed, rather
    /// than rejected.
    /// </summary>
    private static string Match(string value, string[] options)
        => options.FirstOrDefault(o => string.Equals(o, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? value.Trim();
}
