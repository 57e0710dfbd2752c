using System.Collections.ObjectModel;

namespace CalteVel.Model
{
    public class Items
    {
        public ObservableCollection<Item> ItemsList { get; set; } = new ObservableCollection<Item>();
    }
}
