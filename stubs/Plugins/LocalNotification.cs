// Stand-in for Plugin.LocalNotification (not served by NuGet here): the phone shows each
// notification on its console and keeps it, and tapping it there raises NotificationTapped.
using System;
using System.Collections.Generic;

namespace Plugin.LocalNotification
{
    public delegate void NotificationTappedEventHandler(NotificationTappedEventArgs e);

    public class NotificationTappedEventArgs : EventArgs
    {
        public string Data { get; set; }
    }

    public class AndroidOptions
    {
        public string ChannelId { get; set; }
    }

    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ReturningData { get; set; }
        public AndroidOptions Android { get; } = new AndroidOptions();
    }

    public class NotificationCenter
    {
        public static NotificationCenter Current { get; } = new NotificationCenter();

        public List<NotificationRequest> Shown { get; } = new List<NotificationRequest>();

        public event NotificationTappedEventHandler NotificationTapped;

        public void Show(NotificationRequest request)
        {
            lock (Shown) Shown.Add(request);
            Console.WriteLine($"[notification {Shown.Count}] {request.Title}: {request.Description}");
        }

        /// <summary>The phone's user taps notification number <paramref name="number"/> (from 1).</summary>
        public void Tap(int number)
        {
            NotificationRequest request;
            lock (Shown) request = Shown[number - 1];
            NotificationTapped?.Invoke(new NotificationTappedEventArgs { Data = request.ReturningData });
        }
    }
}
