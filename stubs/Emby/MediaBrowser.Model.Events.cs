// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs() { }
        public GenericEventArgs(T argument) { Argument = argument; }
        public T Argument { get; set; }
    }
}
