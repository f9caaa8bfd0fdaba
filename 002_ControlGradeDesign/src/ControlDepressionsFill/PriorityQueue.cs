using ControlLayerManagement;
using static ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace ControlDepressionsFill
{
    /// <summary>
    /// Ordered queue where the smallest key comes out first and ties come out first in, first out.
    /// Every operation other than Enqueue throws on an empty queue.
    /// </summary>
    public class PriorityQueue<T, U>
    {
        SortedDictionary<T, Queue<U>> storage = new SortedDictionary<T, Queue<U>>();
        public bool IsEmpty => Count == 0;
        public int Count { get; private set; }

        //Dequeues & returns highest priority item
        public U Dequeue()
        {
            // Callers must check IsEmpty first.
            if (IsEmpty) { throw new Exception("Please check that priorityQueue is not empty before dequeing"); }
            else
                foreach (Queue<U> queue in storage.Values)
                {
                    //We need to dequeue from the first non empty queue
                    if (queue.Count > 0)
                    {
                        Count--;
                        return queue.Dequeue();
                    }
                }
            // This is reached only when Count is positive but every inner queue is empty.
            return default(U);
        }

        //Returns highest priority item without dequeuing it
        public U Peek()
        {
            // This throws on empty, just as Dequeue does.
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
                // Removing the emptied key stops later scans from visiting it again.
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
                // The recursion runs once and lands in the else branch, which is where Count is
                // increased.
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
            // Emptied queues left behind by Dequeue() are skipped, so the first key with items is
            // returned.
            if (IsEmpty) { throw new Exception("Please check that priorityQueue is not empty before dequeing"); }
            else
                //The dictionary is sorted by priority so we just pick the first non empty one
                foreach (var pair in storage)
                {
                    if (pair.Value.Count > 0) { return pair.Key; }
                }
            return default(T);
        }
    }
}
