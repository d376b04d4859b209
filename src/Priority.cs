/// <summary>
/// Low, Normal and High map to -1, 0 and 1; Normal is zero.
/// </summary>
internal enum Priority
{
    Low = -1,
    Normal = 0,
    High = 1
}
