/*
 * Describes one group of routing elements for binding: a name, a collapsed flag, the RoutingGroups
 * value it stands for, and an observable list of RoutingElementViewModel items. Index and IsTop
 * are plain properties that raise no change notification.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using SuperWingman.Views.Routing;
using SuperWingman.Models;
namespace SuperWingman.ViewModels.Routing
{
    public class RoutingGroupViewModel : BindableObject
    {
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(String), typeof(string), string.Empty, BindingMode.TwoWay);
        /// <summary>
        /// Groups start expanded; IsCollapsed stays false until something sets it.
        /// </summary>
        public static readonly BindableProperty IsCollapsedProperty = BindableProperty.Create("IsCollapsed", typeof(bool), typeof(bool), false, BindingMode.TwoWay);
        /// <summary>
        /// A new group has RoutingGroups.NoGroup until RoutingGroup is assigned.
        /// </summary>
        public static readonly BindableProperty RoutingGroupProperty = BindableProperty.Create("RoutingGroup", typeof(RoutingGroups), typeof(RoutingGroups), RoutingGroups.NoGroup, BindingMode.TwoWay);

        public RoutingGroupViewModel()
        {
            // The collection is created once here and its setter is private, so bindings keep one
            // list instance and only see adds and removes.
            RoutingElements = new ObservableCollection<RoutingElementViewModel>();
        }
       
        //list of routing elements
        public ObservableCollection<RoutingElementViewModel> RoutingElements { get; private set; }

        //group name
        public string Name
        {
            get
            {
                return (string)GetValue(NameProperty);
            }
            set
            {
                SetValue(NameProperty, value);
            }
        }

        //group should be collapsed?
        public bool IsCollapsed
        {
            get
            {
                return (bool)GetValue(IsCollapsedProperty);
            }
            set
            {
                SetValue(IsCollapsedProperty, value);
            }
        }

        //RoutingGroups.FromGroup - Input, Com, Bus, Tone
        public RoutingGroups RoutingGroup
        {
            get
            {
                return (RoutingGroups)GetValue(RoutingGroupProperty);
            }
            set
            {
                SetValue(RoutingGroupProperty, value);
            }
        }

        //group index for grouping bindings correctly
        public int Index { get; set; }

        //group is at the top?  or the left?  for when we add group names
        public bool IsTop { get; set; }
    }
}
