/*
 * Turns one Microsoft Graph item into a PrintableCal schedule item, with one constructor each for
 * a calendar Event, a Planner task and a To Do task. Each constructor copies the id, title,
 * description, dates and flags. The event and To Do constructors also copy the categories and then
 * call UpdateAppearanceFromCategory, which reads the first category, so it must run after
 * Categories is filled. Event locations given as coordinates go through ToFormattedString to
 * become degrees-minutes-seconds text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Graph.Models;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    class ExchangeOnlineScheduleItem : Pribedex.PrintableCal.Common.ScheduleItem
    {
        public ExchangeOnlineScheduleItem(ICalendarSource owner, Event evt) : base(owner)
        {
            ID = evt.Id;
            // Only a non-empty body sets Description. HTML bodies are reduced to plain text, and
            // other content types are copied as they are.
            if (!string.IsNullOrEmpty(evt.Body.Content))
            {
                if (evt.Body.ContentType == BodyType.Html)
                {
                    var htmlConverter = new HtmlToText();
                    
                    Description = htmlConverter.ConvertHtml(evt.Body.Content);
                }
                else
                {
                    Description = evt.Body.Content;
                }
            }

            Categories.AddRange(evt.Categories);
            // Runs after the categories are added because it matches on Categories[0]. With no
            // categories, the owner's appearance is used.
            UpdateAppearanceFromCategory();
                        
            // IsAllDay is a nullable bool, so a null value counts as not all-day.
            IsAllDay = evt.IsAllDay == true;
            if (IsAllDay)
            {
                // The end is moved back one minute so that an end at midnight falls on the last
                // day of the event. For example, a start at day 5 00:00 and an end at day 6 00:00
                // gives an end of day 5 23:59.
                StartDateTime = evt.Start.ToDateTime().Date;
                EndDateTime = evt.End.ToDateTime().Date.AddMinutes(-1);
                // An all-day event whose end date equals its start date would otherwise end one
                // minute before it starts, so the end is clamped to the start.
                if (EndDateTime < StartDateTime)
                {
                    EndDateTime = StartDateTime;
                }
            }
            else
            {
                // Timed events are shown in the machine's local time.
                StartDateTime = evt.Start.ToDateTime().ToLocalTime();
                EndDateTime = evt.End.ToDateTime().ToLocalTime();

                // Keeps the rule that an item never ends before it starts.
                if (EndDateTime < StartDateTime)
                {
                    EndDateTime = StartDateTime;
                }

            }

            // Only the presence of a recurrence pattern is recorded; the pattern itself is not
            // read.
            IsRecurring = evt.Recurrence != null;
                        
            // The four address types build the text from the address parts, coordinates are
            // formatted as text, and any other type uses the display name.
            switch(evt.Location.LocationType)
            {
                case LocationType.HomeAddress:
                case LocationType.BusinessAddress:
                case LocationType.StreetAddress:
                case LocationType.PostalAddress:
                    {
                        // "Street, City, State PostalCode Country"; empty parts are left out with their separators.
                        Location = string.Join(", ", new[] { evt.Location.Address.Street, evt.Location.Address.City, string.Join(" ", new[] { evt.Location.Address.State, evt.Location.Address.PostalCode, evt.Location.Address.CountryOrRegion }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())) }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                        break;
                    }
                case LocationType.GeoCoordinates:
                    {
                        // Gives an empty string when either the latitude or the longitude is
                        // missing.
                        Location = ToFormattedString(evt.Location.Coordinates);
                        break;
                    }
                default:
                    {
                        Location = evt.Location.DisplayName;
                        break;
                    }
            } 

            Title = evt.Subject;

            // Attendees may be null. Each attendee becomes a MeetingAttendee holding the name and
            // email address.
            if (evt.Attendees?.Count() > 0)
            {
                foreach (var attendee in evt.Attendees)
                {
                    var meetingAttendee = new MeetingAttendee(attendee.EmailAddress.Name, attendee.EmailAddress.Address);

                    MeetingAttendees.Add(meetingAttendee);
                }
            }
        }
        /// <summary>
        /// Planner tasks are always all-day tasks and count as completed only at exactly 100
        /// percent.
        /// </summary>
        public ExchangeOnlineScheduleItem(ICalendarSource owner, PlannerTask task) : base(owner)
        {
            ID = task.Id;
            ItemType = ScheduleItemType.Task;

            IsAllDay = true;
            IsCompleted = task.PercentComplete == 100;

            // Details is loaded by InitializeItems only for tasks that have a description or a
            // checklist. Otherwise it is null and Description becomes empty.
            Description = task.Details?.Description?.Trim() ?? string.Empty;

            // With both dates the item spans from start to due. With only one date it sits on that
            // date. With neither date both ends are DateTime.MinValue.
            if(task.StartDateTime.HasValue && task.DueDateTime.HasValue)
            {
                StartDateTime = task.StartDateTime.Value.LocalDateTime;
                EndDateTime = task.DueDateTime.Value.LocalDateTime;
            }
            else if(task.StartDateTime.HasValue)
            {
                StartDateTime = task.StartDateTime.Value.LocalDateTime;
                EndDateTime = StartDateTime;
            }
            else if(task.DueDateTime.HasValue)
            {
                StartDateTime = task.DueDateTime.Value.LocalDateTime;
                EndDateTime = StartDateTime;
            }
            else
            {
                // DateTime.MinValue marks a task that has no dates.
                StartDateTime = DateTime.MinValue;
                EndDateTime = DateTime.MinValue;
            }

            Title = task.Title;
        }
        /// <summary>
        /// A To Do task counts as completed only when its Status is Completed. Its body is handled
        /// like an event body, but the result is trimmed.
        /// </summary>
        public ExchangeOnlineScheduleItem(ICalendarSource owner, TodoTask task) : base (owner)
        {
            ID = task.Id;
            ItemType = ScheduleItemType.Task;

            IsAllDay = true;
            IsCompleted = task.Status == TaskStatus.Completed;

            StringBuilder descriptionBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(task.Body.Content))
            {
                if (task.Body.ContentType == BodyType.Html)
                {
                    var htmlConverter = new HtmlToText();

                    descriptionBuilder.Append(htmlConverter.ConvertHtml(task.Body.Content));
                }
                else
                {
                    descriptionBuilder.Append(task.Body.Content);
                }
            }

            Description = descriptionBuilder.ToString().Trim();

            Categories.AddRange(task.Categories);
            UpdateAppearanceFromCategory();

            // Only the due date is used, and the item starts and ends at that moment in local
            // time.
            if (task.DueDateTime != null)
            {
                StartDateTime = task.DueDateTime.ToDateTime().ToLocalTime();
                EndDateTime = StartDateTime;
            }
            else
            {
                StartDateTime = DateTime.MinValue;
                EndDateTime = DateTime.MinValue;
            }

            Title = task.Title;
        }

        // Private
        private string ToFormattedString(OutlookGeoCoordinates value)
        {
            // Each value is split into degrees, minutes and seconds by taking the fractional part
            // times 60 twice, truncating each part rather than rounding; the sign picks N/S or
            // E/W. For example, a latitude of -33.8688 gives S and 33°, then 0.8688×60=52.128
            // gives 52', and 0.128×60=7.68 gives 7".
            string strRet = "";

            if (value.Latitude.HasValue)
            {
                if (value.Longitude.HasValue)
                {
                    double latitude = value.Latitude.Value;
                    double longitude = value.Longitude.Value;

                    string northSouth = latitude >= 0 ? "N" : "S";
                    latitude = Math.Abs(latitude);
                    double latMinutes = (latitude - Math.Truncate(latitude) / 1) * 60;
                    double latSeconds = (latMinutes - Math.Truncate(latMinutes) / 1) * 60;

                    string eastWest = longitude >= 0 ? "E" : "W";
                    longitude = Math.Abs(longitude);
                    double longMinutes = (longitude - Math.Truncate(longitude) / 1) * 60;
                    double longSeconds = (longMinutes - Math.Truncate(longMinutes) / 1) * 60;

                    strRet = string.Format(@"{0}° {1}' {2}"" {3} / {4}° {5}' {6}"" {7}", Math.Truncate(latitude), Math.Truncate(latMinutes), Math.Truncate(latSeconds), northSouth, Math.Truncate(longitude), Math.Truncate(longMinutes), Math.Truncate(longSeconds), eastWest);

                }
            }



            return strRet;
        }
        /// <summary>
        /// Matches only the first category, by name and ignoring case under the current culture,
        /// against the shared Categories.Collection; any later categories are ignored. On a match
        /// the item takes that category's appearance and sets its Source to the category name.
        /// </summary>
        private void UpdateAppearanceFromCategory()
        {
            //---if the event has a category then we want to check
            //   and see if there's a category in the collection
            //   that matches and use that.
            if (Categories.Count > 0)
            {
                var categoryName = Categories[0];
                var category = Pribedex.PrintableCal.Common.Categories.Collection.FirstOrDefault(x => x.Name.Equals(categoryName, StringComparison.CurrentCultureIgnoreCase));

                if (category != null)
                {
                    Appearance = category.Appearance;
                    Appearance.Source = category.Name;
                }
                else
                {
                    // An unknown category falls back to the owner's appearance, just as having no
                    // category does.
                    Appearance = Owner.ItemAppearance;
                }
            }
            else
            {
                Appearance = Owner.ItemAppearance;
            }
        }
    }
}
