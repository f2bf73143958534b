/*
 * Pins down that ScriptValidationResult.Fail is never Ok, with or without diagnostics, that only
 * Error severity counts as an error, and that Error ranks above Warning.
 */
using Airlock.Scripting;

namespace Airlock.Tests;

public class ScriptContractTests
{
    [Fact]
    public void ValidationResult_FailsWhateverTheSeverity_AndOnlyErrorsAreErrors()
    {
        var warn = new ScriptDiagnostic(1, 1, "w", ScriptDiagnosticSeverity.Warning);
        Assert.False(ScriptValidationResult.Fail(warn).Ok);
        Assert.False(ScriptValidationResult.Fail().Ok);
        Assert.False(warn.IsError);
        Assert.True(new ScriptDiagnostic(0, 0, "e").IsError);
        Assert.True(ScriptDiagnosticSeverity.Error > ScriptDiagnosticSeverity.Warning);
    }
}
