/*
 * Audit record types. AuditLog is what callers fill in and hand over to be recorded, with enums
 * for the action, fact, entity and app. AuditResponse is the form read back, where those fields
 * arrive as strings along with a DateActionDate.
 */
using System;

namespace Indigo.Sinapsis.Core.Audit
{
    /// <summary>
    /// Each enum defaults to its first member, so a fresh AuditLog is Create, Externo,
    /// BiddintOfferSupplier and WebCustomerExterno unless set.
    /// </summary>
    public enum Action { Create }
    public enum Fact { Externo }
    public enum Entity { BiddintOfferSupplier, FileManager }
    public enum App { WebCustomerExterno }

    public class AuditLog
    {
        /// <summary>
        /// The tests look a record up by this ID after RegisterAudit, expecting the call to have
        /// filled it in on the object passed.
        /// </summary>
        public Guid AuditID { get; set; }
        public DateTime ActionDate { get; set; }
        public Action Action { get; set; }
        public Fact Fact { get; set; }
        public Entity Entity { get; set; }
        public App App { get; set; }
        public string Next_Value { get; set; }
        public string Previous_Value { get; set; }
        public Guid ObjectID { get; set; }
        public Guid CompanyID { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Writes onto the log argument, not onto the instance it is called on, which stays
        /// unchanged.
        /// </summary>
        public void SetValues(AuditLog log, Entity entity, Action action, Fact fact, string nextValue)
        {
            log.Entity = entity;
            log.Action = action;
            log.Fact = fact;
            log.Next_Value = nextValue;
        }
    }

    public class AuditResponse<T>
    {
        public T AuditID { get; set; }
        public string Action { get; set; }
        public string App { get; set; }
        public string Entity { get; set; }
        public string Fact { get; set; }
        public string ActionDate { get; set; }
        public string Next_Value { get; set; }
        public string Previous_Value { get; set; }
        public string Email { get; set; }
        public DateTime DateActionDate { get; set; }
    }
}
