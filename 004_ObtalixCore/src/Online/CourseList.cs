/*
 * Immutable record pairing a read-only list of enrolled courses with an AllUrl string.
 */
using System.Collections.Generic;

namespace Obtalix.Core.Online;

public sealed record CourseList(
    IReadOnlyList<EnrolledCourse> Courses,
    string AllUrl
);
