/*
 * Immutable record pairing a student with a class, plus optional section and roll number.
 */
using Dapper;
using SchoolMS.Core.Students;

namespace SchoolMS.Data.Repositories;

public sealed record ImportRow(Student Student, int ClassId, int? SectionId, int? RollNo);
