/*
 * Two sides with explicit underlying numbers.
 */
namespace PelbeNex;

public enum Side
{
    /// <summary>
    /// T is fixed at 2, so CT implicitly takes 3.
    /// </summary>
    T = 2,
    CT,
}
