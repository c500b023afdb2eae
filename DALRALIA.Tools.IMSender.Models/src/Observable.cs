/*
 * Gives models a settable name and a minimal IObservable implementation. Subscribers are kept in a
 * list with no duplicates. Notify passes a value to each one through OnNext, and the IDisposable
 * that Subscribe returns removes that subscriber from the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALRALIA.Tools.IMSender.Models
{
    public interface IModel
    {
         string ModelName { get; set; }
    }

    public class Observable<T> : IObservable<T>, IModel
    {
        private List<IObserver<T>> observers;

        public string ModelName { get; set; }

        public Observable()
        {
            observers = new List<IObserver<T>>();
        }

        protected void Notify(T obj)
        {
            // Looping over a copy lets an observer unsubscribe during OnNext without breaking the
            // enumeration.
            foreach (var observer in observers.ToList())
            {
                observer.OnNext(obj);
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (!observers.Contains(observer))
            {
                observers.Add(observer);
            }
            // A handle is returned even for an observer that was already subscribed, so disposing
            // any one of its handles removes its single entry.
            return new Unsubscriber(observers, observer);
        }

        private class Unsubscriber : IDisposable
        {
            private List<IObserver<T>> observers;
            private IObserver<T> observer;

            public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
            {
                this.observers = observers;
                this.observer = observer;
            }

            public void Dispose()
            {
                if (observer != null && observers.Contains(observer))
                {
                    observers.Remove(observer);
                }
            }
        }
    }
}
