/*
 * The main window's first show, driven as a new student meets it: registration (a blank name is
 * refused), the speech model step, the input choice and the starting speed.
 */
using AlmeRel.Data;

namespace AlmeRel.Tests;

public sealed class MainWindowFirstShowTests
{
    [Fact]
    public void FirstShow_RegistersTheStudent_NoGivesTypedAnswers_SetsTheSpeed() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start(before: d => d.On("Welcome", f => Ui.Click(f, "OK")).On("Student", Ui.Close));
        Assert.Equal("CW Coach — Student", window.FirstShow!.Seen[1]);
        var student = new DatabaseManager().GetCurrentOperatorProfile()!;
        Assert.Equal("ANNA", student.DisplayName);
        Assert.Equal(20, student.CurrentCharacterWpm);
        Assert.Equal("Keyboard", window.Get<object>("_studentInputMode").ToString());
        Assert.Equal("STUDENT: ANNA", window.Text("lblOperator"));
    });
}
