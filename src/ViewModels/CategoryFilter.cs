/*
 * Holds one category choice for a filter list, showing an item count in its title when positive
 * and a selection flag bound to the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppBack.ViewModels;

public sealed partial class CategoryFilter : ObservableObject
{
    public CategoryFilter(string id, string name, int count)
    {
        Id = id;
        Name = name;
        Count = count;
    }

    public string Id { get; }
    public string Name { get; }
    public int Count { get; }
    /// <summary>
    /// With Name "Games" and Count 12 this gives "Games · 12"; a Count of zero or below shows only
    /// the name.
    /// </summary>
    public string Title => Count > 0 ? Name + " · " + Count : Name;

    [ObservableProperty]
    private bool isSelected;
}
