// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A one-line text field. Typed keys edit it when it has focus; Enter submits.</summary>
public partial class LineEdit : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
        public static readonly StringName EditingToggled = "editing_toggled";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    private string _text = string.Empty;
    private bool _editing;

    public LineEdit() { FocusMode = FocusModeEnum.All; MouseDefaultCursorShape = CursorShape.Ibeam; FocusEntered += () => _editing = true; }

    /// <summary>The text; setting it by code raises no signal.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            if (MaxLength > 0 && _text.Length > MaxLength) _text = _text[..MaxLength];
            CaretColumn = Math.Min(CaretColumn, _text.Length);
            QueueRedraw();
        }
    }

    public string PlaceholderText { get; set; } = string.Empty;
    public int MaxLength { get; set; }
    public bool ClearButtonEnabled { get; set; }
    public bool Secret { get; set; }
    public bool Editable { get; set; } = true;
    public HorizontalAlignment Alignment { get; set; }
    public int CaretColumn { get; set; }
    public bool SelectAllOnFocus { get; set; }
    public bool ExpandToTextLength { get; set; }
    public bool ContextMenuEnabled { get; set; } = true;

    public bool IsEditing() => _editing && HasFocus();
    public void Edit() { _editing = true; GrabFocus(); }
    public void Unedit() => _editing = false;

    public void SelectAll() { _selectedAll = true; }
    public void Deselect() { _selectedAll = false; }
    /// <summary>
    /// Select-all is the only selection kept; Godot's LineEdit keeps a selection range with a start
    /// and an end.
    /// </summary>
    private bool _selectedAll;

    public void Clear() => SetTextByUser(string.Empty);

    public void InsertTextAtCaret(string text)
    {
        var t = _selectedAll ? string.Empty : _text;
        int at = _selectedAll ? 0 : Math.Min(CaretColumn, t.Length);
        _selectedAll = false;
        SetTextByUser(t.Insert(at, text), at + text.Length);
    }

    private void SetTextByUser(string text, int caret = -1)
    {
        if (MaxLength > 0 && text.Length > MaxLength) text = text[..MaxLength];
        if (text == _text) return;
        _text = text;
        CaretColumn = caret < 0 ? text.Length : Math.Min(caret, text.Length);
        QueueRedraw();
        Engine.Guard(() => TextChanged?.Invoke(_text));
    }

    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (ClickTakesFocus(@event)) return;
        if (@event is not InputEventKey { Pressed: true } key || !Editable || !HasFocus()) return;
        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                Engine.Guard(() => TextSubmitted?.Invoke(_text));
                break;
            case Key.Backspace:
                if (_selectedAll) { _selectedAll = false; SetTextByUser(string.Empty); }
                else if (CaretColumn > 0) SetTextByUser(_text.Remove(CaretColumn - 1, 1), CaretColumn - 1);
                break;
            case Key.Delete:
                if (_selectedAll) { _selectedAll = false; SetTextByUser(string.Empty); }
                else if (CaretColumn < _text.Length) SetTextByUser(_text.Remove(CaretColumn, 1), CaretColumn);
                break;
            case Key.Left: CaretColumn = Math.Max(0, CaretColumn - 1); break;
            case Key.Right: CaretColumn = Math.Min(_text.Length, CaretColumn + 1); break;
            case Key.Home: CaretColumn = 0; break;
            case Key.End: CaretColumn = _text.Length; break;
            default:
                // Ctrl combinations such as copy, paste and undo are left unhandled here, while
                // Godot's LineEdit acts on them.
                if (key.Unicode >= 32 && !key.CtrlPressed) InsertTextAtCaret(char.ConvertFromUtf32((int)key.Unicode));
                else return;
                break;
        }
        AcceptEvent();
    }

    public override Vector2 _GetMinimumSize()
    {
        var font = GetThemeFont("font");
        int size = GetThemeFontSize("font_size");
        return new Vector2(0, font.GetHeight(size)) + GetThemeStylebox("normal").GetMinimumSize();
    }
}

/// <summary>A multi-line text area.</summary>
public partial class TextEdit : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    public enum LineWrappingMode { None = 0, Boundary = 1 }

    public event Action? TextChanged;

    private string _text = string.Empty;

    public TextEdit() { FocusMode = FocusModeEnum.All; }

    public string Text { get => _text; set { _text = value ?? string.Empty; QueueRedraw(); } }
    public string PlaceholderText { get; set; } = string.Empty;
    public LineWrappingMode WrapMode { get; set; }
    public bool Editable { get; set; } = true;
    public int CaretLine { get; private set; }
    public int CaretColumn { get; private set; }

    public int GetLineCount() => _text.Split('\n').Length;
    public string GetLine(int line)
    {
        var lines = _text.Split('\n');
        return line >= 0 && line < lines.Length ? lines[line] : string.Empty;
    }

    /// <summary>
    /// The extra arguments are ignored: this stub has a single caret and no viewport to scroll,
    /// while Godot's TextEdit supports several carets.
    /// </summary>
    public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0) =>
        CaretLine = Math.Clamp(line, 0, GetLineCount() - 1);

    public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0) =>
        CaretColumn = Math.Clamp(column, 0, GetLine(CaretLine).Length);

    public int GetCaretLine(int caretIndex = 0) => CaretLine;
    public int GetCaretColumn(int caretIndex = 0) => CaretColumn;

    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        var lines = _text.Split('\n').ToList();
        var line = lines[CaretLine];
        lines[CaretLine] = line.Insert(Math.Min(CaretColumn, line.Length), text);
        _text = string.Join('\n', lines);
        CaretColumn += text.Length;
        Engine.Guard(() => TextChanged?.Invoke());
    }

    public void Clear()
    {
        if (_text.Length == 0) return;
        _text = string.Empty;
        CaretLine = CaretColumn = 0;
        Engine.Guard(() => TextChanged?.Invoke());
    }

    /// <summary>A click takes the focus; typed keys edit the text at the caret, Enter starts a new line.</summary>
    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (ClickTakesFocus(@event)) return;
        if (@event is not InputEventKey { Pressed: true } key || !Editable || !HasFocus()) return;
        var lines = _text.Split('\n').ToList();
        CaretLine = Math.Clamp(CaretLine, 0, lines.Count - 1);
        CaretColumn = Math.Clamp(CaretColumn, 0, lines[CaretLine].Length);
        // Only Enter, Backspace and printable keys are handled; arrow keys, Delete, Home and End
        // do nothing here, unlike in Godot's TextEdit.
        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                lines.Insert(CaretLine + 1, lines[CaretLine][CaretColumn..]);
                lines[CaretLine] = lines[CaretLine][..CaretColumn];
                CaretLine++;
                CaretColumn = 0;
                break;
            case Key.Backspace when CaretColumn > 0:
                lines[CaretLine] = lines[CaretLine].Remove(--CaretColumn, 1);
                break;
            case Key.Backspace when CaretLine > 0:
                CaretColumn = lines[CaretLine - 1].Length;
                lines[CaretLine - 1] += lines[CaretLine];
                lines.RemoveAt(CaretLine--);
                break;
            default:
                if (key.Unicode < 32 || key.CtrlPressed) return;
                InsertTextAtCaret(char.ConvertFromUtf32((int)key.Unicode));
                AcceptEvent();
                return;
        }
        _text = string.Join('\n', lines);
        QueueRedraw();
        Engine.Guard(() => TextChanged?.Invoke());
        AcceptEvent();
    }
}

/// <summary>Text with BBCode; GetParsedText gives it with the tags taken out.</summary>
public partial class RichTextLabel : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName MetaClicked = "meta_clicked";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    public delegate void MetaClickedEventHandler(Variant meta);

    public event MetaClickedEventHandler? MetaClicked;

    private string _text = string.Empty;

    public RichTextLabel() { }

    public string Text { get => _text; set { _text = value ?? string.Empty; QueueRedraw(); } }
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    public bool SelectionEnabled { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;

    public void Clear() => _text = string.Empty;
    /// <summary>
    /// Both only append the raw string; in Godot, AppendText parses BBCode into tags and AddText
    /// adds its text literally, so here text from AddText that looks like a tag is stripped by
    /// GetParsedText when BbcodeEnabled is true.
    /// </summary>
    public void AppendText(string bbcode) => _text += bbcode;
    public void AddText(string text) => _text += text;
    public void Newline() => _text += "\n";

    public string GetParsedText() =>
        BbcodeEnabled ? System.Text.RegularExpressions.Regex.Replace(_text, @"\[/?[a-zA-Z_]+[^\]]*\]", string.Empty) : _text;

    /// <summary>
    /// Counts newline-separated lines only; Godot also counts each wrapped line.
    /// </summary>
    public int GetLineCount() => GetParsedText().Split('\n').Length;

    internal void RaiseMetaClicked(Variant meta) => MetaClicked?.Invoke(meta);
}
