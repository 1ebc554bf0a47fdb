namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Undo/redo del estado de ajustes. Los cambios con la misma clave dentro de
/// 800 ms (arrastre continuo) se funden en un solo paso.
/// </summary>
public sealed class PhotoEditHistory
{
    private readonly List<PhotoAdjustments> _undo = new();
    private readonly List<PhotoAdjustments> _redo = new();
    private string? _lastKey;
    private long _lastTicks;

    public PhotoAdjustments Current { get; private set; } = PhotoAdjustments.None;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public event Action? Changed;

    public void Reset(PhotoAdjustments start)
    {
        _undo.Clear();
        _redo.Clear();
        _lastKey = null;
        Current = start;
        Changed?.Invoke();
    }

    /// <summary>
    /// Aplica un nuevo estado. <paramref name="key"/> agrupa cambios continuos
    /// (mismo control) que se funden en un solo paso de deshacer.
    /// </summary>
    public void Set(PhotoAdjustments next, string? key = null)
    {
        // A state equal to the current one adds no history entry and raises no event.
        if (next == Current) return;
        var now = Environment.TickCount64;
        // Merging needs an existing undo entry. Because the pre-drag state is already stored, a
        // whole drag undoes back to where it started.
        var merge = key is not null && key == _lastKey && now - _lastTicks < 800 && _undo.Count > 0;
        if (!merge) _undo.Add(Current);
        // History is capped at 200 steps by dropping the oldest one.
        if (_undo.Count > 200) _undo.RemoveAt(0);
        // Any new edit discards the redo branch.
        _redo.Clear();
        _lastKey = key;
        _lastTicks = now;
        Current = next;
        Changed?.Invoke();
    }

    /// <summary>Cierra el agrupado de cambios continuos en curso.</summary>
    public void Commit() => _lastKey = null;

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Add(Current);
        Current = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // After undo or redo, the next continuous change starts a new step instead of merging into
        // a restored one.
        _lastKey = null;
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(Current);
        Current = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _lastKey = null;
        Changed?.Invoke();
    }
}
