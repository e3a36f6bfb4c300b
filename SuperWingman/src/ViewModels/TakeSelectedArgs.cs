/*
 * Event data that carries one Take, set in the constructor and read-only from outside.
 */
using System;
using SuperWingman.Models.TakeListModel;

namespace SuperWingman.ViewModels
{
    public class TakeSelectedArgs : EventArgs
    {
        public TakeSelectedArgs(Take take)
        {
            Take = take;
        }

        public Take Take { get; private set; }
    }
}
