/*
 * Data holder for one order raised from a signal event: the symbol, order type, side, action, exit
 * reason, bar number and trigger price with its condition, with no behavior.
 */
using System;

namespace JalveVel.Reports
{
    using JalveVel.Edge;

    class Order
    {
        public String Symbol { get; set; }
        public EdgeEvent SignalEvent { get; set; }

        public OrderExecution orderType { get; set; }
        public Side orderSide { get; set; }
        public OrderAction orderAction { get; set; }
        public ExitReason exitReason { get; set; }
        public int AbsBarNum { get; set; }
        public double triggerPrice { get; set; }
        public TriggerCondition triggerCondition { get; set; }
    }
}
