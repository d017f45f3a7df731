/*
 * An activity event as it is sent and read back; reads filter on DateActionDate.
 */
using System;

namespace Indigo.Sinapsis.Core.Infrastructure
{
    public class Event
    {
        public string Action { get; set; }
        public string App { get; set; }
        public string Entity { get; set; }
        public string Email { get; set; }
        public DateTime DateActionDate { get; set; }
    }
}
