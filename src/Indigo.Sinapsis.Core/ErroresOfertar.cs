/*
 * An offer that was refused: the offer's ID and the reason.
 */
using System;

namespace Indigo.Sinapsis.Core.OfferSupplier
{
    public class ErroresOfertar
    {
        public Guid ID { get; set; }
        public string Error { get; set; }
    }
}
