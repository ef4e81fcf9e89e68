/*
 * Tests the annotation model. AnnotationDocument's edit history is checked through its public
 * edits and then its Items, Undo and Redo results: single steps, replaces that merge or change
 * nothing, and a stack of limited depth. Crop clamping, step numbering and topmost hit testing are
 * covered too. Each mark kind's own hit test and movement is tested separately in MarkTests.
 */
using BelviRa.Capture;
using BelviRa.Capture.Annotations;
using Xunit;

namespace BelviRa.Capture.Tests;

public class AnnotationDocumentTests
{
    private static readonly ArrowMark Arrow = new(new PointI(0, 0), new PointI(100, 100));
    private static readonly RectMark Box = new(new RectI(10, 10, 50, 40));

    [Fact]
    public void Edits_are_undone_and_redone()
    {
        var doc = new AnnotationDocument();
        int changes = 0;
        // Changed is counted once per edit: 6 edits (two adds, replace, bring to front, remove,
        // clear), then 2 undos and 2 successful redos, make 10. The failing third Redo adds none.
        doc.Changed += (_, _) => changes++;

        doc.Add(Arrow);
        doc.Add(Box);
        var moved = Box.MovedBy(5, 5);
        // Replace finds the mark by Id, so the moved copy takes Box's place and keeps its Id,
        // which Remove uses below.
        doc.Replace(moved);
        // The last item is the frontmost, so Arrow moves from first to last.
        doc.BringToFront(Arrow.Id);
        Assert.Equal([moved, Arrow], doc.Items);
        doc.Remove(moved.Id);
        Assert.Equal([Arrow], doc.Items);
        doc.Clear();
        Assert.Empty(doc.Items);

        // Undo goes back one edit at a time: before Clear there was only Arrow, and before Remove
        // there were both marks.
        Assert.True(doc.Undo());
        Assert.Equal([Arrow], doc.Items);
        Assert.True(doc.Undo());
        Assert.Equal([moved, Arrow], doc.Items);
        Assert.True(doc.Redo());
        Assert.True(doc.Redo());
        Assert.False(doc.Redo());
        Assert.Empty(doc.Items);
        Assert.Equal(10, changes);
    }

    [Fact]
    public void A_drag_is_one_undo_step_and_a_replace_that_changes_nothing_is_none()
    {
        var doc = new AnnotationDocument();
        doc.Add(Box);
        // Replacing a mark with an equal one records no step, with or without merging, so the Add
        // is the only step to undo.
        doc.Replace(Box);
        doc.Replace(Box, true);
        Assert.True(doc.Undo());
        Assert.False(doc.CanUndo);

        doc.Add(Box);
        // Step 1 passes false and opens a new step; steps 2 to 5 pass true and merge into it. A
        // single Undo therefore puts Box back where it started.
        for (int step = 1; step <= 5; step++) doc.Replace(Box.MovedBy(step, 0), step > 1);
        Assert.Equal(Box.MovedBy(5, 0), doc.Items[0]);
        doc.Undo();
        Assert.Equal([Box], doc.Items);
    }

    [Fact]
    public void The_crop_is_clamped_to_the_image()
    {
        var doc = new AnnotationDocument();

        // The rectangle spans x -10..90 and y 20..520. On an 80 × 300 image that clamps to x 0..80
        // and y 20..300, which is (0, 20, 80, 280).
        Assert.True(doc.SetCrop(new RectI(-10, 20, 100, 500), 80, 300));
        Assert.Equal(new RectI(0, 20, 80, 280), doc.Crop);
        // At x 100 the rectangle lies wholly right of the 80-wide image. Nothing is left, so
        // SetCrop returns false and keeps the old crop.
        Assert.False(doc.SetCrop(new RectI(100, 0, 10, 10), 80, 300));
        Assert.Equal(new RectI(0, 20, 80, 280), doc.Crop);
        Assert.True(doc.SetCrop(RectI.Empty, 80, 300));
        Assert.True(doc.Crop.IsEmpty);
    }

    [Fact]
    public void Steps_count_on_and_the_topmost_mark_is_hit()
    {
        var doc = new AnnotationDocument();
        Assert.Equal(1, doc.NextStepNumber);
        var step = new StepMark(new PointI(30, 30), 4);
        doc.Add(Box);
        doc.Add(step);

        // A single step numbered 4 makes the next number 5.
        Assert.Equal(5, doc.NextStepNumber);
        // (30, 20) lies in Box and within reach of the step; the step was added later, so it is on
        // top and is returned.
        Assert.Same(step, doc.HitTest(30, 20));
        // (55, 45) is 5 pixels in from Box's bottom-right corner and about 29 pixels from the
        // step, beyond its reach.
        Assert.Same(Box, doc.HitTest(55, 45));
        Assert.Null(doc.HitTest(300, 300));
    }

    [Fact]
    public void The_undo_stack_keeps_its_newest_150_steps()
    {
        var doc = new AnnotationDocument();
        for (int i = 0; i < 205; i++) doc.Add(new StepMark(new PointI(i, i), i + 1));

        doc.Undo();
        Assert.Equal(204, doc.Items.Count);
        int undone = 1;
        while (doc.Undo()) undone++;
        // Of the 205 adds only 154 can be undone, so the 51 oldest marks stay.
        Assert.Equal((154, 51), (undone, doc.Items.Count));
    }
}

public class MarkTests
{
    [Fact]
    public void Lines_are_hit_near_the_segment_not_anywhere_in_their_box()
    {
        // Both run along y = x. (50, 57) is about 5 pixels from the segment; (90, 10) is inside
        // the box but about 57 pixels from it.
        foreach (var mark in new Annotation[] { new ArrowMark(new PointI(0, 0), new PointI(100, 100)), new LineMark(new PointI(0, 0), new PointI(100, 100)) })
        {
            Assert.True(mark.HitTest(50, 57));
            Assert.False(mark.HitTest(90, 10));
        }
    }

    [Fact]
    public void Hollow_shapes_are_hit_on_their_outline()
    {
        var rect = new RectMark(new RectI(0, 0, 100, 60));
        var ellipse = new EllipseMark(new RectI(0, 0, 100, 60));

        // Both shapes span 100 × 60. (2, 30) is 2 pixels in from the left edge, on both outlines;
        // (50, 30) is the hollow centre; (-10, 30) is outside.
        Assert.True(rect.HitTest(2, 30) && ellipse.HitTest(2, 30));
        Assert.False(rect.HitTest(50, 30) || ellipse.HitTest(50, 30));
        Assert.False(rect.HitTest(-10, 30) || ellipse.HitTest(-10, 30));
        Assert.True((rect with { Filled = true }).HitTest(50, 30) && (ellipse with { Filled = true }).HitTest(50, 30));
    }

    [Fact]
    public void Points_are_hit_within_their_reach()
    {
        var dot = new PenMark([new PointI(5, 5)]);
        var step = new StepMark(new PointI(50, 50), 1);

        // The dot is hit 7 pixels away but not 9. The step at (50, 50) is hit about 18 pixels away
        // at (60, 65) but not about 28 pixels away at (70, 70).
        Assert.True(dot.HitTest(12, 5));
        Assert.False(dot.HitTest(14, 5));
        Assert.True(step.HitTest(60, 65));
        Assert.False(step.HitTest(70, 70));
    }

    [Fact]
    public void A_moved_mark_takes_its_box_along()
    {
        var text = new TextMark(new PointI(10, 10), "Hi") { Measured = new RectI(8, 9, 30, 20) };
        var pen = new PenMark([new PointI(0, 0), new PointI(4, 2)]);

        // The text's box comes from Measured and moves with it. The pen's points move to (5, 5)
        // and (9, 7), and its box counts both end pixels: 9 − 5 + 1 = 5 wide, 7 − 5 + 1 = 3 high.
        Assert.Equal(new RectI(13, 14, 30, 20), text.MovedBy(5, 5).Bounds);
        Assert.Equal(new RectI(5, 5, 5, 3), pen.MovedBy(5, 5).Bounds);
    }
}
