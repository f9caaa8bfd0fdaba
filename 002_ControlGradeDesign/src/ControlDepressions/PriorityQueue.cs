using System;
using System.Collections.Generic;

namespace ControlDepressions
{
    /// <summary>
    /// A queue ordered by priority, where items of equal priority come out in the order they went
    /// in. The lowest key in the SortedDictionary is the head.
    /// </summary>
    public class PriorityQueue<T, U>
    {
        SortedDictionary<T, Queue<U>> storage = new SortedDictionary<T, Queue<U>>();
        public bool IsEmpty => Count == 0;
        public int Count { get; private set; }

        //Dequeues & returns highest priority item
        public U Dequeue()
        {
            // Dequeue, Peek and PriorityPeek all throw on an empty queue, so callers must check
            // IsEmpty first.
            if (IsEmpty) { throw new Exception("Please check that priorityQueue is not empty before dequeing"); }
            else
                foreach (Queue<U> queue in storage.Values)
                {
                    //We need to dequeue from the first non empty queue
                    if (queue.Count > 0)
                    {
                        // Emptied inner queues are kept as keys here, so later scans pass over
                        // them, and only Dequeue(T) removes a key.
                        Count--;
                        return queue.Dequeue();
                    }
                }
            // This is reached only when Count is above zero but every inner queue is empty.
            return default(U);
        }

        //Returns highest priority item without dequeuing it
        public U Peek()
        {
            if (IsEmpty) { throw new Exception("Please check that priorityQueue is not empty before dequeing"); }
            else
                foreach (Queue<U> queue in storage.Values)
                {
                    //We need to peek at the first non empty queue
                    if (queue.Count > 0)
                    {
                        return queue.Peek();
                    }
                }
            return default(U);
        }

        //Dequeues & returns specific priority item
        public U Dequeue(T priority)
        {
            if (storage.ContainsKey(priority))
            {
                U result = storage[priority].Dequeue();
                // An emptied priority is removed here, so later scans of the keys no longer visit
                // it.
                if (storage[priority].Count == 0) { storage.Remove(priority); }
                Count--;
                return result;
            }
            else { throw new Exception("The priority you are looking for does not exist..."); }
        }

        public void Enqueue(U item, T priority)
        {
            if (!storage.ContainsKey(priority))
            {
                storage.Add(priority, new Queue<U>());
                // The recursive call takes the else branch now that the key exists, so Count goes
                // up by one only.
                Enqueue(item, priority);
            }
            else
            {
                storage[priority].Enqueue(item);
                Count++;
            }
        }

        //Returns the priority of the head item
        public T PriorityPeek()
        {
            if (IsEmpty) { throw new Exception("Please check that priorityQueue is not empty before dequeing"); }
            else
                //The dictionary is sorted by priority so we just pick the first non empty one
                foreach (var pair in storage)
                {
                    // An emptied priority left behind by Dequeue() is skipped, so the key returned
                    // belongs to the real head.
                    if (pair.Value.Count > 0) { return pair.Key; }
                }
            return default(T);
        }
    }
}
