/*
 * An observable, ordered list of elevation layers, kept free of duplicates, together with the map
 * control, project variables, a surface type and a busy status, for binding to a view. Each add,
 * insert, move, remove or clear edits the collection in place and then raises PropertyChanged for
 * List. Views listening to PropertyChanged therefore learn of list edits as well as the
 * CollectionChanged events the collection raises itself. Every add and move method returns false
 * and leaves the list unchanged when it has nothing to do.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Mapper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommonWindows.HelperCode;
using GradeDesignProjectVariables;

namespace ControlCombineSurfaces
{
  public class WindowCombineSurfacesModel : INotifyPropertyChanged
  {
    private ObservableCollection<ElevationLayerVariables> _list                 = new ObservableCollection<ElevationLayerVariables>();
    private Mapper.MapControl                             _mapControl;
    private ProjectVariables                              _projVars;
    private SurfaceType                                   _combinationSurfaceType;
    private CommonLib.HelperCode.BusyStatus               _busyStatus;


    public WindowCombineSurfacesModel()
    {
      // Only the collection created in the field initializer is hooked to OnListChanged here.
      _list.CollectionChanged += OnListChanged;
    }


    public ObservableCollection<ElevationLayerVariables> List
    {
      get { return _list; }
      set
      {
        _list = value;
        OnPropertyChanged(nameof(List));
      }
    }

    public MapControl MapControl
    {
      get { return _mapControl; }
      set
      {
        _mapControl = value;
        OnPropertyChanged(nameof(MapControl));
      }
    }

    public ProjectVariables ProjVars
    {
      get { return _projVars; }
      set
      {
        if (_projVars == value) return;
        _projVars = value;
        OnPropertyChanged(nameof(ProjVars));
      }
    }

    public SurfaceType CombinationSurfaceType
    {
      get { return _combinationSurfaceType; }
      set
      {
        if (_combinationSurfaceType != value)
        {
          _combinationSurfaceType = value;
          OnPropertyChanged(nameof(CombinationSurfaceType));
        }
      }
    }

    public CommonLib.HelperCode.BusyStatus BusyStatus
    {
      // The getter creates a BusyStatus on first use, so it never returns null, even after null
      // has been assigned.
      get { return _busyStatus ?? (_busyStatus = new CommonLib.HelperCode.BusyStatus()); }
      set
      {
        _busyStatus = value;
        OnPropertyChanged(nameof(BusyStatus));
      }
    }


    public bool AddToList(ElevationLayerVariables layer)
    {
      // Contains keeps the list free of duplicates; adding a layer already present returns false
      // and raises no notification.
      if (List.Contains(layer)) return false;
      List.Add(layer);
      OnPropertyChanged(nameof(List));
      return true;
    }

    public bool AddToTopOfList(ElevationLayerVariables layer)
    {
      if (List.Contains(layer)) return false;
      List.Insert(0, layer);
      OnPropertyChanged(nameof(List));
      return true;
    }

    public bool MoveToBottomOfList(ElevationLayerVariables layer)
    {
      // IndexOf returns -1 for a layer not in the list, which returns false. A layer already last
      // also returns false. Otherwise, with 4 items and the layer at index 1, Move(1, 3) puts it
      // at the end.
      var oldIndex = List.IndexOf(layer);
      if (oldIndex < 0) return false;

      var count = List.Count;

      if (oldIndex == count - 1)
        return false;

      List.Move(oldIndex, count - 1);
      OnPropertyChanged(nameof(List));
      return true;
    }

    public bool MoveLayer(ElevationLayerVariables movedLayer, ElevationLayerVariables movedOnLayer)
    {
      if (movedLayer  == null ||
          movedOnLayer == null)
        return false;

      if (movedLayer == movedOnLayer)
        return false;

      // The moved layer takes the target's current index. In [A,B,C,D], moving A onto C gives
      // Move(0,2) and [B,C,A,D]. Moving D onto B gives Move(3,1) and [A,D,B,C].
      var oldIndex = List.IndexOf(movedLayer);
      if (oldIndex < 0) return false;

      var toIndex = List.IndexOf(movedOnLayer);
      if (toIndex < 0) return false;

      List.Move(oldIndex, toIndex);
      OnPropertyChanged(nameof(List));
      return true;
    }

    public void RemoveFromList(List<ElevationLayerVariables> list)
    {
      // Layers not in the list are skipped, because Remove returns false for them. The List
      // notification is raised even if nothing was removed.
      foreach (var layer in list)
      {
        List.Remove(layer);
      }

      OnPropertyChanged(nameof(List));
    }

    public void ClearList()
    {
      if (List.Count > 0)
        List.Clear();
      // Raised even when the list was already empty.
      OnPropertyChanged(nameof(List));
    }

    private void OnListChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
    }


    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

  }
}
