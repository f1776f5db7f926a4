/*
 * Sets the CorrelationId property to one new Guid per request, the same for every event of that
 * request, whatever the request's headers say.
 */
namespace Serilog.Enrichers
{
    public class CorrelationIdEnricher : CorrelationIdHeaderEnricher
    {
        public CorrelationIdEnricher() : base(null)
        {
        }
    }
}
