/*
 * Saves an edited calendar event by writing only its subject, comment and dates, then reads the
 * stored event back; any failure is logged and returns null.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.CalendarEvents;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.CalendarEvents.Repository
{
    public partial class CalendarEventsRepository
    {
        public async Task<CalendarEvent?> UpdateEvent(CalendarEvent calendarEvent, CancellationToken ct)
        {
            try
            {
                var editableEvent = (CalEvent)calendarEvent;
                // Attach marks the entity unchanged, so the UPDATE holds only the four columns
                // flagged below and other incoming fields are not written.
                _sphereContext.CalEvent.Attach(editableEvent);
                _sphereContext.Entry(editableEvent).Property(x => x.Subject).IsModified = true;
                _sphereContext.Entry(editableEvent).Property(x => x.Comment).IsModified = true;
                _sphereContext.Entry(editableEvent).Property(x => x.DateBegin).IsModified = true;
                _sphereContext.Entry(editableEvent).Property(x => x.DateEnd).IsModified = true;

                await _sphereContext.SaveChangesAsync(ct);
                // Detaching lets a later Attach of another instance with this key succeed instead
                // of throwing.
                _sphereContext.Entry(editableEvent).State = EntityState.Detached;
                // Not cancellable, so cancelling after the save cannot turn a committed update
                // into a null result.
                var updatedEvent = await GetEventById(editableEvent.Id, CancellationToken.None);
                return updatedEvent;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка обновления события");
                return null;
            }
        }
    }
}
