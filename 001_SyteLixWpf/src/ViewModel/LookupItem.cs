/*
 * Pairs an untyped identifier with a name, and its text form is that name.
 */
namespace SyteLix.Wpf.ViewModel
{
    public class LookupItem
    {
        public object Id { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
