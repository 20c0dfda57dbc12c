namespace PaviseApp {
/// <summary>The argument of GameExtensionModule.NotifyProcessChanges.</summary>
internal sealed class ProcessChangeBatch {
}
}
