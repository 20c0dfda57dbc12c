namespace PaviseApp {
// Result of a policy write, including any rollback.
internal sealed class IrqWriteResult {
    internal int Succeeded, Failed, RolledBack, RollbackFailed, Unchanged, Attempted;
    internal string Failure = "";
    internal string Describe() {
        string fact = Lang.F("irq.write.detail", Succeeded, Failed, RolledBack, RollbackFailed);
        // Failure must stay non-null; the separator is added only when it holds text.
        return fact + (Failure.Length == 0 ? "" : " · " + Failure);
    }
}
}
