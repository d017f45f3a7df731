/*
 * A supplier's offer, keyed by a generic ID and carrying the product whose Price is offered.
 */
namespace Indigo.Sinapsis.Core.Domain.Bidding
{
    public class BiddinOfferSupplier<T>
    {
        public T ID { get; set; }
        public ProductSupplierProduct ProductSupplierProduct { get; set; }
    }

    public class ProductSupplierProduct
    {
        public decimal Price { get; set; }
    }
}
