using Dapper;
using SchoolMS.Core.Academics;
using SchoolMS.Core.Results;
using SchoolMS.Core.Students;
using SchoolMS.Core.Subjects;
using SchoolMS.Core.Users;

namespace SchoolMS.Data.Repositories;

/// <summary>
/// One bulk-import row; section and roll number may be null.
/// </summary>
public sealed record ImportRow(Student Student, int ClassId, int? SectionId, int? RollNo);
