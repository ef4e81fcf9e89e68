namespace BelviRa.Capture.Annotations;

/// <summary>
/// The annotation list, with snapshot undo -- the image itself is untouched, so
/// correctness never depends on the undo stack's bookkeeping.
/// </summary>
public sealed class AnnotationDocument
{
    public event EventHandler? Changed;

    public IReadOnlyList<Annotation> Items => _state.Items;

    /// <summary>The crop; empty means the full image.</summary>
    public RectI Crop => _state.Crop;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The number the next step mark will take.</summary>
    public int NextStepNumber => _state.Items.OfType<StepMark>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    private readonly Stack<State> _undo = new(), _redo = new();
    private State _state = new([], RectI.Empty);
    /// <remarks>
    /// Every edit builds a new Items array, so each state is a snapshot of its own.
    /// </remarks>
    private sealed record State(Annotation[] Items, RectI Crop);

    /// <summary>Adds an annotation above the rest — the last one is the topmost.</summary>
    public void Add(Annotation mark)
    {
        ArgumentNullException.ThrowIfNull(mark);
        Commit(_state with { Items = [.. _state.Items, mark] });
    }

    /// <summary>Replaces one annotation in place.</summary>
    public void Replace(Annotation mark) => Replace(mark, mergeWithPrevious: false);

    /// <param name="mergeWithPrevious">
    /// True for the later moves of one drag: when the previous edit replaced the same
    /// annotation, this one is folded into it, so the whole drag is a single undo step.
    /// </param>
    public void Replace(Annotation mark, bool mergeWithPrevious)
    {
        ArgumentNullException.ThrowIfNull(mark);
        int index = IndexOf(mark.Id);
        // An unknown id or an unchanged mark records nothing and raises no Changed.
        if (index < 0 || Equals(_state.Items[index], mark))
        {
            // A no-op drag must not leave behind an undo step that undoes nothing —
            // it would look like Undo was broken.
            return;
        }
        var items = _state.Items.ToArray();
        items[index] = mark;
        var next = _state with { Items = items };

        // The drag's endpoints are what survive, not its in-between positions —
        // so a whole resize is one undo step, not forty.
        if (mergeWithPrevious && _lastReplaced == mark.Id && _undo.Count > 0)
        {
            // The merged step drops redo just as a new edit would, but it keeps the undo entry
            // from before the drag.
            _redo.Clear();
            _state = next;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        Commit(next);
        // Set after Commit, which clears it.
        _lastReplaced = mark.Id;
    }

    private Guid? _lastReplaced;


    /// <summary>Removes an annotation.</summary>
    public void Remove(Guid id)
    {
        if (IndexOf(id) < 0)
        {
            return;
        }
        Commit(_state with { Items = _state.Items.Where(i => i.Id != id).ToArray() });
    }

    /// <summary>Moves an annotation above everything else.</summary>
    public void BringToFront(Guid id)
    {
        var mark = Find(id);
        if (mark is null)
        {
            return;
        }
        // Safe once Find has succeeded, because the list then holds at least one item.
        var last = _state.Items[^1];
        if (last.Id == id)
        {
            return; // already on top
        }
        var items = new List<Annotation>();
        items.AddRange(_state.Items.Where(i => i.Id != id));
        items.Add(mark);
        Commit(_state with { Items = [.. items] });
    }

    public void SetCrop(RectI crop)
    {
        // Every empty rectangle is normalised, so equal empty crops compare equal and add no undo
        // step.
        if (crop.IsEmpty)
        {
            crop = RectI.Empty;
        }
        if (crop == _state.Crop)
        {
            return;
        }
        Commit(_state with { Crop = crop });
    }

    /// <summary>
    /// Crops to a rectangle clamped to the image's pixels; an empty rectangle
    /// removes the crop.
    /// </summary>
    /// <returns><see langword="false"/> when there is nothing left of the image.</returns>
    public bool SetCrop(RectI crop, int imageWidth, int imageHeight)
    {
        if (crop.IsEmpty)
        {
            SetCrop(RectI.Empty);
            return true;
        }
        var clipped = crop.ClampTo(imageWidth, imageHeight);
        if (clipped.IsEmpty)
        {
            return false;
        }
        SetCrop(clipped);
        return true;
    }

    /// <summary>Removes every annotation and restores the full image.</summary>
    public void Clear()
    {
        // Clearing a document that is already clear adds no undo step.
        if (_state.Items.Length == 0 && _state.Crop.IsEmpty)
        {
            return;
        }
        Commit(new State([], RectI.Empty));
    }

    public Annotation? Find(Guid id) => _state.Items.FirstOrDefault(i => i.Id == id);

    /// <summary>The topmost annotation under the point.</summary>
    public Annotation? HitTest(int x, int y, int slack = 6)
    {
        // Walks from the end because the last item is drawn on top.
        for (int i = _state.Items.Length - 1; i >= 0; i--)
        {
            if (_state.Items[i].HitTest(x, y, slack))
            {
                return _state.Items[i];
            }
        }
        return null;
    }

    public bool Undo()
    {
        if (_undo.Count == 0)
        {
            return false;
        }
        // Undo and Redo end any drag merge, so the next Replace starts its own step.
        _redo.Push(_state);
        _state = _undo.Pop();
        _lastReplaced = null;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
    public bool Redo()
    {
        if (_redo.Count == 0)
        {
            return false;
        }
        _lastReplaced = null;
        _undo.Push(_state);
        _state = _redo.Pop();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }


    private int IndexOf(Guid id)
    {
        for (int i = 0; i < _state.Items.Length; i++)
        {
            if (_state.Items[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    private void Commit(State next)
    {
        _lastReplaced = null;
        _undo.Push(_state);
        // At 201 entries the undo stack is cut to its 150 newest, reversed so that the newest ends
        // up on top again.
        if (_undo.Count > 200)
        {
            var kept = _undo.Take(150).Reverse().ToArray();
            _undo.Clear();
            foreach (var state in kept)
            {
                _undo.Push(state);
            }
        }
        // Any new edit drops the redo branch.
        _redo.Clear();
        _state = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
