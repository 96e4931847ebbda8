namespace ElriTec
{
    // What the window and the celebration effect show for an outcome; rejections show none.
    public enum WTEnhancementFeedbackKind
    {
        None,
        Success,
        Failure
    }
}
