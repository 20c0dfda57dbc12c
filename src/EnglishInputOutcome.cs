/*
 * Holds the outcome of one English input as an immutable record; the one-argument constructor
 * records that no write was attempted, with error 0.
 */
namespace PaviseApp {
    // 一次英文输入的结局，连同英文实际有没有尝试发出去。
    internal sealed class EnglishInputOutcome {
        internal readonly EnglishInputResult Result;
        // 英文实际尝试过写入吗，不论成败与否。
        internal readonly bool RequestAttempted;
        /// <summary>
        /// Error code stored with the result, zero unless the three-argument constructor supplies
        /// one.
        /// </summary>
        internal readonly int Error;
        internal EnglishInputOutcome(EnglishInputResult result) : this(result, false, 0) { }
        internal EnglishInputOutcome(EnglishInputResult result, bool attempted, int error) {
            Result = result; RequestAttempted = attempted; Error = error;
        }
    }
}
