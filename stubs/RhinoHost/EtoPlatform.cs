// The minimal Eto platform that Rhino would supply (a stand-in): handlers only for what the plug-in
// uses. File dialogs take the file name from the next typed line (empty: cancel); the clipboard
// keeps its text and prints it.
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino;

namespace RhinoHost
{
    public class EtoPlatform : Eto.Platform
    {
        public override string ID => "RhinoHost";
        public override bool IsDesktop => true;
        public override bool IsValid => true;

        public EtoPlatform()
        {
            Add<OpenFileDialog.IHandler>(() => new FileDialogHandler());
            Add<SaveFileDialog.IHandler>(() => new FileDialogHandler());
            Add<Clipboard.IHandler>(() => new ClipboardHandler());
        }

        /// <summary>Registers the platform once for the process.</summary>
        public static void Register()
        {
            if (Eto.Platform.Instance is EtoPlatform) return;
            Eto.Platform.Initialize(new EtoPlatform());
        }
    }

    public abstract class HandlerBase : Eto.Widget.IHandler
    {
        public string ID { get; set; }
        public Eto.Widget Widget { get; set; }
        public IntPtr NativeHandle => IntPtr.Zero;
        public void Initialize() { }
        public void HandleEvent(string id, bool defaultEvent = false) { }
        public void UnhandleEvent(string id) { }
    }

    public class FileDialogHandler : HandlerBase, OpenFileDialog.IHandler, SaveFileDialog.IHandler
    {
        public string FileName { get; set; }
        public int CurrentFilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string Title { get; set; }
        public Uri Directory { get; set; }
        public bool MultiSelect { get; set; }
        /// <summary>
        /// Filenames gives only FileName even when MultiSelect is set, unlike the Eto open dialog,
        /// which can return several names.
        /// </summary>
        public IEnumerable<string> Filenames => new[] { FileName };
        /// <summary>
        /// Filters are ignored in this stub, unlike Eto, whose file dialogs show them and limit the
        /// files offered.
        /// </summary>
        public void InsertFilter(int index, FileFilter filter) { }
        public void RemoveFilter(int index) { }
        public void ClearFilters() { }

        public DialogResult ShowDialog(Window parent)
        {
            string name = RhinoApp.ReadAnswer(Title ?? "File name");
            if (string.IsNullOrEmpty(name)) return DialogResult.Cancel;
            FileName = name;
            return DialogResult.Ok;
        }
    }
}

namespace RhinoHost
{
    public class ClipboardHandler : HandlerBase, Clipboard.IHandler
    {
        static readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public string[] Types => new List<string>(_data.Keys).ToArray();
        public bool ContainsText => _data.ContainsKey("text");
        public bool ContainsHtml => false;
        public bool ContainsImage => false;
        public bool ContainsUris => false;
        public string Text
        {
            get => GetString("text");
            set { SetString(value, "text"); RhinoApp.WriteLine("Clipboard: " + value); }
        }
        /// <summary>
        /// HTML, images and URIs are never stored here and always read back as null, unlike the Eto
        /// clipboard, which keeps them.
        /// </summary>
        public string Html { get => null; set { } }
        public Eto.Drawing.Image Image { get => null; set { } }
        public Uri[] Uris { get => null; set { } }
        public void SetString(string value, string type) => _data[type] = value;
        public void SetData(byte[] value, string type) => _data[type] = value;
        public string GetString(string type) => _data.TryGetValue(type, out var v) ? v as string : null;
        public bool Contains(string type) => _data.ContainsKey(type);
        public byte[] GetData(string type) => _data.TryGetValue(type, out var v) ? v as byte[] : null;
        public void Clear() => _data.Clear();
        public void SetObject(object value, string type) => _data[type] = value;
        public T GetObject<T>(string type) => _data.TryGetValue(type, out var v) && v is T t ? t : default;
        public object GetObject(string type) => _data.TryGetValue(type, out var v) ? v : null;
        public object GetObject(string type, Type objectType) => GetObject(type);
        public bool TrySetObject(object value, string type) { _data[type] = value; return true; }
        public bool TryGetObject(string type, Type objectType, out object value) => _data.TryGetValue(type, out value);
    }
}
