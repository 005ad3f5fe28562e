namespace AlvaLix
{
    /// <summary>
    /// One button of an SqDialog: its label, the result it reports, and how it is shown. The
    /// cancel choice is drawn as a secondary button, every other choice as a primary one.
    /// </summary>
    public class SqDialogButton
    {
        public SqDialogButton(string label, SqDialogResult result, bool isDefault = false, bool isCancel = false)
        {
            Label = label;
            Result = result;
            IsDefault = isDefault;
            IsCancel = isCancel;
        }

        public string Label { get; }
        public SqDialogResult Result { get; }
        public bool IsDefault { get; }
        public bool IsCancel { get; }
        public bool IsPrimary => !IsCancel;
    }
}
