/*
 * Base of the monitors. A monitor subscribes to the client's stream of monitor messages; each
 * message goes to ProcessMessage, and the end of the stream ends the subscription.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor
{
    public abstract class Subscriber : IObserver<MonitorModel>
    {
        private IDisposable _subscription;
        public abstract string Name { get; }
        public abstract Type DataClassType { get; }
        public abstract Type MonitorModel { get; }
        public abstract void ProcessMessage(MonitorModel monitorMessage);

        public void Subscribe(IObservable<MonitorModel> source)
        {
            _subscription = source.Subscribe(this);
            AfterSubscribe();
        }

        public virtual void AfterSubscribe()
        {
        }

        public void OnNext(MonitorModel value) => ProcessMessage(value);

        public void OnError(Exception error)
        {
        }

        public virtual void OnCompleted() => _subscription?.Dispose();

        public virtual void DeleteSnapshotOnTaskCancel()
        {
        }
    }
}
