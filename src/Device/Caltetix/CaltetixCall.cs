/*
 * Represents a call that keeps the most recent StateObject carried in its update data and
 * restricts which actions the base call allows. The constructor and Update both read info.Data
 * through Cast<StateObject>(). Update runs the base update first, then stores the new state.
 */
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Misc;

namespace Device.Caltetix
{
    public class CaltetixCall: Call
    {
        private StateObject currentState;

        protected internal CaltetixCall(ITelephonyFeature parent, CallUpdateInfo info)
                : base(parent, info)
        {
            CurrentState = info.Data.Cast<StateObject>();
        }

        public StateObject CurrentState
        {
            get
            {
                return currentState;
            }
            private set
            {
                currentState = value;
            }
        }

        public override CallAction Actions
        {
            get
            {
                CallAction actions = base.Actions;
                // These removals apply whatever the base allows, so Redirect, Hold, Resume,
                // Transfer, ConsultationCall, Park, Conference and Record are never offered.
                actions = actions & ~CallAction.Redirect;
                actions = actions & ~CallAction.Hold;
                actions = actions & ~CallAction.Resume;
                actions = actions & ~CallAction.Transfer;
                actions = actions & ~CallAction.ConsultationCall;
                actions = actions & ~CallAction.Park;
                actions = actions & ~CallAction.Conference;
                actions = actions & ~CallAction.Record;
                // Reject is the only action that depends on state: it stays only while the call is
                // Ringing.
                if (base.CallState != CallState.Ringing)
                {
                    actions = actions & ~CallAction.Reject;
                }
                return actions;
            }
        }

        public override UpdateResult Update(CallUpdateInfo info)
        {
            UpdateResult updateResult = base.Update(info);
            StateObject state = info.Data.Cast<StateObject>();
            // A null cast result keeps the earlier state. The constructor assigns without this
            // check, so CurrentState can start as null.
            if (state != null)
            {
                CurrentState = state;
            }
            return updateResult;
        }

        public class StateObject
        {
        }
    }
}
