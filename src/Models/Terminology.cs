/*
 * Vocabulary keys for display terms and their fallback text. Terminology itself is a two-level
 * string dictionary whose innermost values are TerminologyEntry objects; it adds no instance
 * members, only constants and two shared static collections. The key constants name each term in a
 * singular and a Plural form, and the Default constants give the text for each. Properties lists
 * every key in declaration order and Default maps each key to its text, so code can walk
 * Properties and look each key up in Default.
 */
using System;
using System.Collections.Generic;

namespace Administration.Data.Models {
    /// <summary>
    /// Built with the default string comparer, so lookups on both levels are ordinal and
    /// case-sensitive: "Group" does not find an entry stored under "group". What the outer key
    /// stands for is set by whoever fills the dictionary.
    /// </summary>
    public class Terminology : Dictionary<string, Dictionary<string, TerminologyEntry>> {
        /// <summary>
        /// Key constants are camelCase and come in pairs, a singular key and the same text with
        /// Plural appended. Adding a term means adding both keys here, both Default constants
        /// below, both keys to Properties and both pairs to Default, or enumeration and lookup fall
        /// out of step.
        /// </summary>
        public const string Organisation = "organisation";
        public const string OrganisationPlural = "organisationPlural";
        /// <summary>
        /// The key is "group" in lower case, while GroupType.Group is "Group"; the two strings are
        /// not interchangeable as dictionary keys.
        /// </summary>
        public const string Group = "group";
        public const string GroupPlural = "groupPlural";
        public const string User = "user";
        public const string UserPlural = "userPlural";
        /// <summary>
        /// Key text and display text need not match: this key has no spaces, while its default
        /// below is the two-word "external identifier".
        /// </summary>
        public const string UserExternalIdentifier = "userExternalIdentifier";
        public const string UserExternalIdentifierPlural = "userExternalIdentifierPlural";
        /// <summary>
        /// A key of its own, separate from Role.Student, whose value "Student" differs in case from
        /// "student".
        /// </summary>
        public const string Student = "student";
        public const string StudentPlural = "studentPlural";
        public const string ExternalUser = "externalUser";
        public const string ExternalUserPlural = "externalUserPlural";
        public const string Role = "role";
        public const string RolePlural = "rolePlural";
        public const string Message = "message";
        public const string MessagePlural = "messagePlural";
        /// <summary>
        /// The Progress keys form a family whose defaults are not derived from the key names:
        /// Progress maps to "progress view", ProgressDescriptors to "rubric", ProgressWorkflows to
        /// "deployment". Go by the Default dictionary, not the key spelling, to learn the shown
        /// text.
        /// </summary>
        public const string Progress = "progress";
        public const string ProgressPlural = "progressPlural";
        public const string ProgressDescriptors = "progressDescriptors";
        public const string ProgressDescriptorsPlural = "progressDescriptorsPlural";
        public const string ProgressTemplates = "progressTemplates";
        public const string ProgressTemplatesPlural = "progressTemplatesPlural";
        /// <summary>
        /// ProgressWorkflows and WorkflowDeployment are separate keys that share the default text
        /// "deployment", so changing one default leaves the other unchanged.
        /// </summary>
        public const string ProgressWorkflows = "progressWorkflows";
        public const string ProgressWorkflowsPlural = "progressWorkflowsPlural";
        public const string ProgressViews = "progressViews";
        public const string ProgressViewsPlural = "progressViewsPlural";
        public const string ProgressMapping = "progressMapping";
        public const string ProgressMappingPlural = "progressMappingPlural";
        /// <summary>
        /// ProgressMapped and its plural both default to "mapped"; a plural key may carry the same
        /// text as its singular.
        /// </summary>
        public const string ProgressMapped = "progressMapped";
        public const string ProgressMappedPlural = "progressMappedPlural";
        /// <summary>
        /// The plural default here is "evidences", formed by adding s to the singular.
        /// </summary>
        public const string ProgressEvidence = "progressEvidence";
        public const string ProgressEvidencePlural = "progressEvidencePlural";
        public const string ProgressEvidenceInstruction = "progressEvidenceInstruction";
        public const string ProgressEvidenceInstructionPlural = "progressEvidenceInstructionPlural";
        public const string Framework = "framework";
        public const string FrameworkPlural = "frameworkPlural";
        public const string Competency = "competency";
        public const string CompetencyPlural = "competencyPlural";
        /// <summary>
        /// Grading and Grade are distinct terms: Grading defaults to "grading system", Grade to
        /// "grade".
        /// </summary>
        public const string Grading = "grading";
        public const string GradingPlural = "gradingPlural";
        public const string Grade = "grade";
        public const string GradePlural = "gradePlural";
        /// <summary>
        /// Workflows is spelled plural yet is the singular slot: its default is "workflow", and
        /// WorkflowsPlural holds "workflows".
        /// </summary>
        public const string Workflows = "workflows";
        public const string WorkflowsPlural = "workflowsPlural";
        public const string WorkflowDefinition = "workflowDefinition";
        public const string WorkflowDefinitionPlural = "workflowDefinitionPlural";
        public const string WorkflowDeployment = "workflowDeployment";
        public const string WorkflowDeploymentPlural = "workflowDeploymentPlural";
        /// <summary>
        /// Profiles follows the same pattern, defaulting to "profile" with ProfilesPlural giving
        /// "profiles".
        /// </summary>
        public const string Profiles = "profiles";
        public const string ProfilesPlural = "profilesPlural";
        public const string Response = "response";
        public const string ResponsePlural = "responsePlural";
        /// <summary>
        /// ResponseComplete defaults to "complete" and its plural to "completed", so the plural
        /// slot holds a different word form, not an added s.
        /// </summary>
        public const string ResponseComplete = "responseComplete";
        public const string ResponseCompletePlural = "responseCompletePlural";
        /// <summary>
        /// ResponseHeldback uses the same "held back" text for both forms.
        /// </summary>
        public const string ResponseHeldback = "responseHeldback";
        public const string ResponseHeldbackPlural = "responseHeldbackPlural";
        public const string Form = "form";
        public const string FormPlural = "formPlural";
        /// <summary>
        /// The Program keys cover the program and its template, instance, part, section, tab and
        /// item. Each sub-term's default is the bare word: ProgramTemplate gives "template" with no
        /// "program" prefix, the same text as ProgressTemplates.
        /// </summary>
        public const string Program = "program";
        public const string ProgramPlural = "programPlural";
        public const string ProgramTemplate = "programTemplate";
        public const string ProgramTemplatePlural = "programTemplatePlural";
        public const string ProgramInstance = "programInstance";
        public const string ProgramInstancePlural = "programInstancePlural";
        public const string ProgramPart = "programPart";
        public const string ProgramPartPlural = "programPartPlural";
        public const string ProgramSection = "programSection";
        public const string ProgramSectionPlural = "programSectionPlural";
        public const string ProgramTab = "programTab";
        public const string ProgramTabPlural = "programTabPlural";
        public const string ProgramItem = "programItem";
        public const string ProgramItemPlural = "programItemPlural";
        /// <summary>
        /// Placement, Provider and Timesheet follow the plain pattern, where the default is the
        /// word itself and its plural adds s. TimesheetActivity drops the prefix, giving "activity"
        /// and "activities".
        /// </summary>
        public const string Placement = "placement";
        public const string PlacementPlural = "placementPlural";
        public const string Provider = "provider";
        public const string ProviderPlural = "providerPlural";
        public const string Timesheet = "timesheet";
        public const string TimesheetPlural = "timesheetPlural";
        public const string TimesheetActivity = "timesheetActivity";
        public const string TimesheetActivityPlural = "timesheetActivityPlural";
        /// <summary>
        /// "nominatedAssessor" here and "NominatedAssessor" in Role differ in case, so the two
        /// constants cannot stand in for each other as dictionary keys.
        /// </summary>
        public const string NominatedAssessor = "nominatedAssessor";
        public const string NominatedAssessorPlural = "nominatedAssessorPlural";
        /// <summary>
        /// PracticeStaff has "practice staff" as both its singular and plural default.
        /// </summary>
        public const string PracticeStaff = "practiceStaff";
        public const string PracticeStaffPlural = "practiceStaffPlural";

        /// <summary>
        /// Each default constant is named after its key constant with Default appended and holds
        /// the text the Default dictionary pairs with that key. OrganisationDefault equals the
        /// Organisation key string, but one is a key and the other display text.
        /// </summary>
        public const string OrganisationDefault = "organisation";
        public const string OrganisationPluralDefault = "organisations";
        public const string GroupDefault = "group";
        public const string GroupPluralDefault = "groups";
        public const string UserDefault = "user";
        public const string UserPluralDefault = "users";
        /// <summary>
        /// Defaults are lower case and may contain spaces, so a caller that needs a capitalised
        /// heading has to change case itself.
        /// </summary>
        public const string UserExternalIdentifierDefault = "external identifier";
        public const string UserExternalIdentifierPluralDefault = "external identifiers";
        public const string StudentDefault = "student";
        public const string StudentPluralDefault = "students";
        public const string ExternalUserDefault = "external user";
        public const string ExternalUserPluralDefault = "external users";
        public const string RoleDefault = "role";
        public const string RolePluralDefault = "roles";
        public const string MessageDefault = "message";
        public const string MessagePluralDefault = "messages";
        /// <summary>
        /// ProgressDefault is "progress view", not "progress"; this is what Default returns for the
        /// Progress key.
        /// </summary>
        public const string ProgressDefault = "progress view";
        public const string ProgressPluralDefault = "progress views";
        public const string ProgressDescriptorsDefault = "rubric";
        public const string ProgressDescriptorsPluralDefault = "rubrics";
        public const string ProgressTemplatesDefault = "template";
        public const string ProgressTemplatesPluralDefault = "templates";
        /// <summary>
        /// Same text as WorkflowDeploymentDefault further down; a search by text alone finds both.
        /// </summary>
        public const string ProgressWorkflowsDefault = "deployment";
        public const string ProgressWorkflowsPluralDefault = "deployments";
        public const string ProgressViewsDefault = "view";
        public const string ProgressViewsPluralDefault = "views";
        public const string ProgressMappingDefault = "mapping";
        public const string ProgressMappingPluralDefault = "mappings";
        public const string ProgressMappedDefault = "mapped";
        /// <summary>
        /// Singular and plural defaults are identical here, as for ResponseHeldback and
        /// PracticeStaff.
        /// </summary>
        public const string ProgressMappedPluralDefault = "mapped";
        public const string ProgressEvidenceDefault = "evidence";
        public const string ProgressEvidencePluralDefault = "evidences";
        public const string ProgressEvidenceInstructionDefault = "instruction";
        public const string ProgressEvidenceInstructionPluralDefault = "instructions";
        public const string FrameworkDefault = "framework";
        public const string FrameworkPluralDefault = "frameworks";
        public const string CompetencyDefault = "competency";
        public const string CompetencyPluralDefault = "competencies";
        /// <summary>
        /// Two-word text; Default[Terminology.GradingPlural] yields "grading systems".
        /// </summary>
        public const string GradingDefault = "grading system";
        public const string GradingPluralDefault = "grading systems";
        public const string GradeDefault = "grade";
        public const string GradePluralDefault = "grades";
        public const string WorkflowsDefault = "workflow";
        public const string WorkflowsPluralDefault = "workflows";
        public const string WorkflowDefinitionDefault = "definition";
        public const string WorkflowDefinitionPluralDefault = "definitions";
        public const string WorkflowDeploymentDefault = "deployment";
        public const string WorkflowDeploymentPluralDefault = "deployments";
        public const string ProfilesDefault = "profile";
        public const string ProfilesPluralDefault = "profiles";
        public const string ResponseDefault = "response";
        public const string ResponsePluralDefault = "responses";
        public const string ResponseCompleteDefault = "complete";
        public const string ResponseCompletePluralDefault = "completed";
        public const string ResponseHeldbackDefault = "held back";
        public const string ResponseHeldbackPluralDefault = "held back";
        public const string FormDefault = "form";
        public const string FormPluralDefault = "forms";
        public const string ProgramDefault = "program";
        public const string ProgramPluralDefault = "programs";
        /// <summary>
        /// Same "template" text as ProgressTemplatesDefault, though the keys differ.
        /// </summary>
        public const string ProgramTemplateDefault = "template";
        public const string ProgramTemplatePluralDefault = "templates";
        public const string ProgramInstanceDefault = "instance";
        public const string ProgramInstancePluralDefault = "instances";
        public const string ProgramPartDefault = "part";
        public const string ProgramPartPluralDefault = "parts";
        public const string ProgramSectionDefault = "section";
        public const string ProgramSectionPluralDefault = "sections";
        public const string ProgramTabDefault = "tab";
        public const string ProgramTabPluralDefault = "tabs";
        public const string ProgramItemDefault = "item";
        public const string ProgramItemPluralDefault = "items";
        public const string PlacementDefault = "placement";
        public const string PlacementPluralDefault = "placements";
        public const string ProviderDefault = "provider";
        public const string ProviderPluralDefault = "providers";
        public const string TimesheetDefault = "timesheet";
        public const string TimesheetPluralDefault = "timesheets";
        public const string TimesheetActivityDefault = "activity";
        public const string TimesheetActivityPluralDefault = "activities";
        public const string NominatedAssessorDefault = "nominated assessor";
        public const string NominatedAssessorPluralDefault = "nominated assessors";
        public const string PracticeStaffDefault = "practice staff";
        public const string PracticeStaffPluralDefault = "practice staff";

        /// <summary>
        /// Every key constant above, 84 in all, in declaration order with each singular followed by
        /// its plural. The field is static and not readonly, so it is one list shared by all
        /// callers, and an Add, Remove or reassignment anywhere changes what every later reader
        /// sees.
        /// </summary>
        public static List<string> Properties = new List<string>()
        {
            Organisation,
            OrganisationPlural,
            Group,
            GroupPlural,
            User,
            UserPlural,
            UserExternalIdentifier,
            UserExternalIdentifierPlural,
            Student,
            StudentPlural,
            ExternalUser,
            ExternalUserPlural,
            Role,
            RolePlural,
            Message,
            MessagePlural,
            Progress,
            ProgressPlural,
            ProgressDescriptors,
            ProgressDescriptorsPlural,
            ProgressTemplates,
            ProgressTemplatesPlural,
            ProgressWorkflows,
            ProgressWorkflowsPlural,
            ProgressViews,
            ProgressViewsPlural,
            ProgressMapping,
            ProgressMappingPlural,
            ProgressMapped,
            ProgressMappedPlural,
            ProgressEvidence,
            ProgressEvidencePlural,
            ProgressEvidenceInstruction,
            ProgressEvidenceInstructionPlural,
            Framework,
            FrameworkPlural,
            Competency,
            CompetencyPlural,
            Grading,
            GradingPlural,
            Grade,
            GradePlural,
            Workflows,
            WorkflowsPlural,
            WorkflowDefinition,
            WorkflowDefinitionPlural,
            WorkflowDeployment,
            WorkflowDeploymentPlural,
            Profiles,
            ProfilesPlural,
            Response,
            ResponsePlural,
            ResponseComplete,
            ResponseCompletePlural,
            ResponseHeldback,
            ResponseHeldbackPlural,
            Form,
            FormPlural,
            Program,
            ProgramPlural,
            ProgramTemplate,
            ProgramTemplatePlural,
            ProgramInstance,
            ProgramInstancePlural,
            ProgramPart,
            ProgramPartPlural,
            ProgramSection,
            ProgramSectionPlural,
            ProgramTab,
            ProgramTabPlural,
            ProgramItem,
            ProgramItemPlural,
            Placement,
            PlacementPlural,
            Provider,
            ProviderPlural,
            Timesheet,
            TimesheetPlural,
            TimesheetActivity,
            TimesheetActivityPlural,
            NominatedAssessor,
            NominatedAssessorPlural,
            PracticeStaff,
            PracticeStaffPlural
        };

        /// <summary>
        /// Maps each key in Properties to its default text: Default[Terminology.GroupPlural]
        /// returns "groups" and Default[Terminology.Progress] returns "progress view". The
        /// collection initializer calls Add for each pair, so two entries with the same key string
        /// would throw while the type is initialised and leave Terminology unusable. Looking up an
        /// absent key throws KeyNotFoundException, while TryGetValue returns false instead. Like
        /// Properties, this is a single shared mutable instance.
        /// </summary>
        public static Dictionary<string, string> Default = new Dictionary<string, string>() {
            { Organisation, OrganisationDefault },
            { OrganisationPlural, OrganisationPluralDefault },
            { Group, GroupDefault },
            { GroupPlural, GroupPluralDefault },
            { User, UserDefault },
            { UserPlural, UserPluralDefault },
            { UserExternalIdentifier, UserExternalIdentifierDefault },
            { UserExternalIdentifierPlural, UserExternalIdentifierPluralDefault },
            { Student, StudentDefault },
            { StudentPlural, StudentPluralDefault },
            { ExternalUser, ExternalUserDefault },
            { ExternalUserPlural, ExternalUserPluralDefault },
            { Role, RoleDefault },
            { RolePlural, RolePluralDefault },
            { Message, MessageDefault },
            { MessagePlural, MessagePluralDefault },
            { Progress, ProgressDefault },
            { ProgressPlural, ProgressPluralDefault },
            { ProgressDescriptors, ProgressDescriptorsDefault },
            { ProgressDescriptorsPlural, ProgressDescriptorsPluralDefault },
            { ProgressTemplates, ProgressTemplatesDefault },
            { ProgressTemplatesPlural, ProgressTemplatesPluralDefault },
            { ProgressWorkflows, ProgressWorkflowsDefault },
            { ProgressWorkflowsPlural, ProgressWorkflowsPluralDefault },
            { ProgressViews, ProgressViewsDefault },
            { ProgressViewsPlural, ProgressViewsPluralDefault },
            { ProgressMapping, ProgressMappingDefault },
            { ProgressMappingPlural, ProgressMappingPluralDefault },
            { ProgressMapped, ProgressMappedDefault },
            { ProgressMappedPlural, ProgressMappedPluralDefault },
            { ProgressEvidence, ProgressEvidenceDefault },
            { ProgressEvidencePlural, ProgressEvidencePluralDefault },
            { ProgressEvidenceInstruction, ProgressEvidenceInstructionDefault },
            { ProgressEvidenceInstructionPlural, ProgressEvidenceInstructionPluralDefault },
            { Framework, FrameworkDefault },
            { FrameworkPlural, FrameworkPluralDefault },
            { Competency, CompetencyDefault },
            { CompetencyPlural, CompetencyPluralDefault },
            { Grading, GradingDefault },
            { GradingPlural, GradingPluralDefault },
            { Grade, GradeDefault },
            { GradePlural, GradePluralDefault },
            { Workflows, WorkflowsDefault },
            { WorkflowsPlural, WorkflowsPluralDefault },
            { WorkflowDefinition, WorkflowDefinitionDefault },
            { WorkflowDefinitionPlural, WorkflowDefinitionPluralDefault },
            { WorkflowDeployment, WorkflowDeploymentDefault },
            { WorkflowDeploymentPlural, WorkflowDeploymentPluralDefault },
            { Profiles, ProfilesDefault },
            { ProfilesPlural, ProfilesPluralDefault },
            { Response, ResponseDefault },
            { ResponsePlural, ResponsePluralDefault },
            { ResponseComplete, ResponseCompleteDefault },
            { ResponseCompletePlural, ResponseCompletePluralDefault },
            { ResponseHeldback, ResponseHeldbackDefault },
            { ResponseHeldbackPlural, ResponseHeldbackPluralDefault },
            { Form, FormDefault },
            { FormPlural, FormPluralDefault },
            { Program, ProgramDefault },
            { ProgramPlural, ProgramPluralDefault },
            { ProgramTemplate, ProgramTemplateDefault },
            { ProgramTemplatePlural, ProgramTemplatePluralDefault },
            { ProgramInstance, ProgramInstanceDefault },
            { ProgramInstancePlural, ProgramInstancePluralDefault },
            { ProgramPart, ProgramPartDefault },
            { ProgramPartPlural, ProgramPartPluralDefault },
            { ProgramSection, ProgramSectionDefault },
            { ProgramSectionPlural, ProgramSectionPluralDefault },
            { ProgramTab, ProgramTabDefault },
            { ProgramTabPlural, ProgramTabPluralDefault },
            { ProgramItem, ProgramItemDefault },
            { ProgramItemPlural, ProgramItemPluralDefault },
            { Placement, PlacementDefault },
            { PlacementPlural, PlacementPluralDefault },
            { Provider, ProviderDefault },
            { ProviderPlural, ProviderPluralDefault },
            { Timesheet, TimesheetDefault },
            { TimesheetPlural, TimesheetPluralDefault },
            { TimesheetActivity, TimesheetActivityDefault },
            { TimesheetActivityPlural, TimesheetActivityPluralDefault },
                { NominatedAssessor, NominatedAssessorDefault },
                { NominatedAssessorPlural, NominatedAssessorPluralDefault },
                { PracticeStaff, PracticeStaffDefault },
                { PracticeStaffPlural, PracticeStaffPluralDefault }
            };
    }

    /// <summary>
    /// One stored term value, optionally linked to an organisation by id and name.
    /// </summary>
    public class TerminologyEntry {
        /// <summary>
        /// Term text; nothing in this type falls back to Default when it is null or empty.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Nullable, so an entry can exist with no organisation attached.
        /// </summary>
        public Guid? OrganisationId { get; set; }

        /// <summary>
        /// Kept beside OrganisationId, with nothing in this type keeping the two in agreement.
        /// </summary>
        public string OrganisationName { get; set; }
    }
}
