using BriroLia.NativeCore;
using static BriroLia.NativeCore.BulkPlannerCore;

namespace BriroLia.Tests;

public class BulkPlannerTests
{
    // Two rows: "b" and "a" share the top row (centres 2 apart, under half a height), "c" sits below.
    private static readonly Slot[] Slots = [new("c", 10, 50, 20, 20), new("a", 50, 12, 20, 20), new("b", 10, 10, 20, 20)];
    private static readonly string[] Images = ["img10.png", "img2.png", "IMG1.png", "img3.png", "img02.png"];

    [Fact]
    public void ImagesFillTheSlotsInReadingOrderSheetBySheet()
    {
        var plan = PlanTemplate(Slots, Images, Layout.Sequential, 150);

        Assert.Equal(["b", "a", "c"], plan.SlotOrder);
        // Numbers compare by value, case is ignored, and a zero-padded twin sorts first.
        Assert.Equal(["IMG1.png", "img02.png", "img2.png", "img3.png", "img10.png"], plan.ImageOrder);
        Assert.Equal(2, plan.Sheets.Count);
        Assert.Equal([("b", "IMG1.png"), ("a", "img02.png"), ("c", "img2.png")], plan.Sheets[0].Assignments.Select(a => (a.Slot, a.Image)));
        Assert.Equal([("b", "img3.png"), ("a", "img10.png")], plan.Sheets[1].Assignments.Select(a => (a.Slot, a.Image)));
        Assert.All(plan.Sheets, s => Assert.Equal(MaxCopies, s.Copies));
    }

    [Fact]
    public void RepeatPutsOneImageInEverySlotAndNoSlotsMeanNoSheets()
    {
        var plan = PlanTemplate(Slots, Images, Layout.Repeat, 0);

        Assert.Equal(5, plan.Sheets.Count);
        Assert.All(plan.Sheets, s => Assert.Equal(1, s.Copies));
        Assert.Equal(["img02.png", "img02.png", "img02.png"], plan.Sheets[1].Assignments.Select(a => a.Image));
        Assert.Empty(PlanTemplate([], Images, Layout.Sequential, 1).Sheets);
    }

    [Fact]
    public void TheFreeTierAllowsOnlyTheRemainingPrintJobs()
    {
        // 250 copies need three jobs of at most 99; nothing for a zero quantity.
        Assert.Equal(5, PrintJobsRequired([250, 1, 99, 0]));
        Assert.Equal((3, 2), FreeTierAllowance(3, 5));
        Assert.Equal((0, 5), FreeTierAllowance(-1, 5));
        Assert.Equal((5, 0), FreeTierAllowance(null, 5)); // no free-tier count: everything prints
    }

    [Fact]
    public void FillCropsTheImageAndFitWholeShrinksIt()
    {
        Assert.Equal(new SlotFitResult(Fit.Fill, 200, 100, 0.5, 1), FitImage(100, 100, 200, 100, Fit.Fill));
        Assert.Equal(new SlotFitResult(Fit.FitWhole, 100, 50, 1, 0.5), FitImage(100, 100, 200, 100, Fit.FitWhole));
    }
}
