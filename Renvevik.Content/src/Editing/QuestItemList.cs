/*
 * Names three quest item lists, each with an explicit value of 0, 1 or 2.
 */
namespace Renvevik.Content.Editing;

public enum QuestItemList
{
    Provided = 0,
    Rewards = 1,
    Choices = 2,
}
