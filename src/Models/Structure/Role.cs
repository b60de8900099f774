/*
 * Role record plus the role name constants; DefaultJson builds a JSON array of name objects from
 * those constants at compile time.
 */
using System;
using Synemex.Security.Core;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.Structure {
    public class Role : DefaultProperties {
        /// <summary>
        /// Used for System administrators
        /// </summary>
        public const string SysAdmin = "SystemAdmin";

        /// <summary>
        /// Used for students
        /// </summary>
        public const string Student = "Student";

        /// <summary>
        /// Used for practice supervisors
        /// </summary>
        public const string PracticeSupervisor = "PracticeSupervisor";

        /// <summary>
        /// Used for practice assessors
        /// </summary>
        public const string PracticeAssessor = "PracticeAssessor";

        /// <summary>
        /// Used for tutors
        /// </summary>
        public const string Tutor = "Tutor";

        /// <summary>
        /// Used for course administrators
        /// </summary>
        public const string CourseAdmin = "CourseAdmin";

        public const string TrustCourseAdmin = "TrustCourseAdmin";
        public const string Coordinator = "Coordinator";
        /// <summary>
        /// Names are case-sensitive strings: Terminology.NominatedAssessor is "nominatedAssessor",
        /// which does not match "NominatedAssessor" under ordinal comparison.
        /// </summary>
        public const string NominatedAssessor = "NominatedAssessor";
        /// <summary>
        /// Concatenating constants is itself constant, and the verbatim pieces turn doubled quotes
        /// into one, so the result begins [{"name":"SystemAdmin"}, and the last object has no
        /// trailing comma. It holds eight of the nine names above; TrustCourseAdmin has no entry in
        /// it.
        /// </summary>
        public const string DefaultJson = "[" +
                    @"{""name"":""" + SysAdmin + "\"}," +
                    @"{""name"":""" + Student + "\"}," +
                    @"{""name"":""" + PracticeSupervisor + "\"}," +
                    @"{""name"":""" + PracticeAssessor + "\"}," +
                    @"{""name"":""" + Tutor + "\"}," +
                    @"{""name"":""" + Coordinator + "\"}," +
                    @"{""name"":""" + CourseAdmin + "\"}," +
                    @"{""name"":""" + NominatedAssessor + "\"}" +
                "]";

        public Guid RoleId { get; set; }
        /// <summary>
        /// Starts as an empty JSON object rather than null.
        /// </summary>
        public string Json { get; set; } = "{}";
        public FunctionalAreaPermissions Functions { get; set; }
        public RoleVisibility Visibility { get; set; }
        public bool DefaultRole { get; set; }
        /// <summary>
        /// Starts null, a third state distinct from true and false.
        /// </summary>
        public bool? IsInUse { get; set; } = null;
    }
}
