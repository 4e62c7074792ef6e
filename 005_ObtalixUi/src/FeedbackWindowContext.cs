/*
 * Groups an account name, a FeedbackVersions value and an image folder path into one record with
 * init-only properties.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core;
using Obtalix.Core.Feedback;
namespace Obtalix.Ui;

public sealed record FeedbackWindowContext(string AccountName,
                                           FeedbackVersions Versions,
                                           string ImageFolder);
