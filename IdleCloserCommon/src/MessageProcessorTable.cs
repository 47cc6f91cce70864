/*
 * Sends each protocol message to a handler chosen by its runtime type and passes that handler an
 * extra context value of type A0. Rules are checked in the order they were added, and the first
 * rule whose type test passes handles the message. A rule for a base type that is registered early
 * therefore hides later rules for derived types: a ClientAutoCloseSettings rule added after an
 * AutoCloseSettings rule never runs. A handler's bool result means "continue", and action rules
 * always report true.
 */
#region

using System;
using System.Collections.Generic;
using IdleCloser.Common.Protocol;

#endregion

namespace IdleCloser.Common
{
    public class MessageProcessorTable<A0>
    {
        private List<Rule> _rules = new List<Rule>();

        public void AddFunc<T>(Func<A0, T, bool> func) where T : Message
        {
            _rules.Add(new FuncRule<T>(func));
        }

        public void AddAction<T>(Action<A0, T> action) where T : Message
        {
            _rules.Add(new ActionRule<T>(action));
        }

        public bool Process(Message message, A0 a0)
        {
            foreach (var rule in _rules)
            {
                if (rule.CanApply(message))
                {
                    return rule.Apply(message, a0);
                }
            }

            // A message that no rule matches is ignored and counts as success.
            return true;
        }

        public bool ProcessAll(IEnumerable<Message> messages, A0 a0)
        {
            foreach (var message in messages)
            {
                if (!Process(message, a0))
                {
                    // Stops at the first handler that returns false, so the remaining messages in
                    // the sequence are not processed.
                    return false;
                }
            }

            return true;
        }

        private abstract class Rule
        {
            public abstract bool CanApply(Message message);
            public abstract bool Apply(Message message, A0 a0);
        }

        private abstract class GenericRuleBase<T> : Rule where T : Message
        {
            public override bool CanApply(Message message)
            {
                return message is T;
            }
        }

        private class FuncRule<T> : GenericRuleBase<T> where T : Message
        {
            private Func<A0, T, bool> _func;

            public FuncRule(Func<A0, T, bool> func)
            {
                _func = func;
            }

            public override bool Apply(Message message, A0 a0)
            {
                return _func(a0, (T) message);
            }
        }

        private class ActionRule<T> : GenericRuleBase<T> where T : Message
        {
            private Action<A0, T> _action;

            public ActionRule(Action<A0, T> action)
            {
                _action = action;
            }

            public override bool Apply(Message message, A0 a0)
            {
                _action(a0, (T) message);
                return true;
            }
        }
    }
}
