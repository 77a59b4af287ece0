/*
 * Routes home-screen button clicks by the item bound to each button's Tag: replay buttons open the
 * replay player, lesson buttons enter the lesson, and the star button acts on the to-do item's
 * State by opening the rating, showing a status line, or entering the lesson.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoDor;

public partial class HomeWindow
{
    private enum HomePage
    {
        Home = 0,
        Replay = 1,
        Meetings = 2,
        Todo = 3,
    }

    private async void ReplayItem_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so it stops bubbling to ancestor elements.
        e.Handled = true;
        if ((sender as Button)?.Tag is ReplayItem replay)
        {
            await OpenReplayPlayerAsync(replay);
        }
    }

    private async void TodoLesson_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as Button)?.Tag is TodoItem todo)
        {
            await EnterLessonAsync(todo);
        }
    }

    private async void TodoStar_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not TodoItem todo)
        {
            return;
        }

        if (todo.State == 2)
        {
            if (todo.CanRate)
            {
                OpenTodoRating(todo);
            }
            else
            {
                TodoStatus.Text = todo.StarText.Length > 0
                    ? $"已评价:{todo.StarText}"
                    : "这节课暂不可评价";
            }
            return;
        }

        // States other than 1 and 2 only show a status line, using a fixed fallback when
        // StatusText is empty.
        if (todo.State != 1)
        {
            TodoStatus.Text = todo.StatusText.Length > 0 ? todo.StatusText : "该课程已完成";
            return;
        }

        await EnterLessonAsync(todo);
    }
}
