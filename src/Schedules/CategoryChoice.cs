/*
 * A checkable named entry whose check state raises change notifications through SetProperty and
 * whose displayed text is its Name.
 */
namespace GalvoFen.Schedules
{
    public class CategoryChoice : ViewModels.BaseViewModel
    {
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        public string Name { get; set; } = "";

        public override string ToString() => Name;
    }
}
