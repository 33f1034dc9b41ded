/*
 * Lists the two ways an account can be picked: reuse one that is already stored, or add a new one.
 */
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Todoist.Net.Models;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    public enum AccountOption
    {
        UseExistingAccount,
        AddNewAccount,
    }
}
