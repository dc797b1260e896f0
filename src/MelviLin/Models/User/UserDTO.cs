/*
 * Holds a user's account fields, nullable flags and linked language, unit and person objects as
 * settable properties with no logic.
 */
namespace MelviLin.Models.User
{
        public class UserDTO
        {
            public int Id { get; set; }
            /// <summary>
            /// Nothing here keeps these nullable ids in step with the Unit and Person objects
            /// below.
            /// </summary>
            public int? UnitId { get; set; }
            public int? PersonId { get; set; }
            public string UserName { get; set; }
            public string EmailAddress { get; set; }
            /// <summary>
            /// Null is distinct from false, so readers must choose how to treat an unset flag.
            /// </summary>
            public bool? IsActive { get; set; }
            public bool? IsAdmin { get; set; }
            public bool? IsSuperAdmin { get; set; }
            public LanguageDTO Language { get; set; }
            public TalviLix.Models.ContextGeneral.UnitDTO Unit { get; set; }
            public TalviLix.Models.ContextGeneral.PersonDTO Person { get; set; }
        }
}
