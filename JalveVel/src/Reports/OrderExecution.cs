/*
 * Order execution styles: market on close or open, stop, or exact price.
 */
namespace JalveVel.Reports
{
    enum OrderExecution
    {
        MarketOnClose,
        MarketOnOpen,
        Stop,
        ExactPrice
    }
}
