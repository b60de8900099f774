/*
 * Tenant settings record; only Languages is initialised, to an empty list, so the external
 * authentication list and Functions stay null until assigned.
 */
using System;
using System.Collections.Generic;
using Synemex.Security.Core;

namespace Administration.Data.Models.Structure {
    public class Tenant {
        public Guid TenantId { get; set; }

        public string TenantName { get; set; }

        public string TenantDescription { get; set; }

        public string PrimaryUrl { get; set; }

        public List<string> Languages { get; set; } = new List<string>();

        /// <summary>
        /// Virtual, so a subclass can override it; not initialised.
        /// </summary>
        public virtual List<ExternalAuthentication> ExternalAuthentication { get; set; }

        /// <summary>
        /// Available core functions
        /// </summary>
        public FunctionalAreaPermissions Functions { get; set; }
    }
}
