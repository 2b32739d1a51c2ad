/*
 * Describes one task notification subscription with display names. It converts to ProTaskNotify,
 * where a missing Id or TaskId becomes 0, a missing SubscUid becomes Guid.Empty, TypeId stays
 * nullable and both names are dropped.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ProTaskNotifyView
    {
        public int? Id { get; set; }
        public int? TaskId { get; set; }
        public Guid? SubscUid { get; set; }
        public int? TypeId { get; set; }
        public string TypeName { get; set; }
        public string SubscriberName { get; set; }

        public static explicit operator ProTaskNotify(ProTaskNotifyView view) =>
            new ProTaskNotify
            {
                Id = view.Id.GetValueOrDefault(),
                SubscUid = view.SubscUid.GetValueOrDefault(),
                TaskId = view.TaskId.GetValueOrDefault(),
                TypeId = view.TypeId
            };

    }
}
