/*
 * Stores, checks and clears web push subscriptions in the APIDevices table, and sends push
 * messages to them. checkSubscriptionEx and subscribeEx find a user's device row by user id and
 * device id, ignoring rows with a delete timestamp. unsubscribeEx finds the row by the
 * subscription text alone. sendPushNotificationEx resolves an address id to an APIGroups row, uses
 * that row's system_id as the user id for the device lookup, and sends to each device. Whenever
 * the push service answers Forbidden or Gone, that device's stored subscription is cleared.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using WebPush;

namespace garmeTo
{
    public static class ModulWebPush
    {
        private const string dorbenexEmail = "push-sender@mail.example";

        /// <summary>
        /// Together with privateKey, this is the VAPID key pair that sendNotification passes to
        /// VapidDetails on every send.
        /// </summary>
        private const string publicKey = "VAPID_PUBLIC_KEY_PLACEHOLDER";

        private const string privateKey = "VAPID_PRIVATE_KEY_PLACEHOLDER";

        #region API IMPLEMENTATIONEN

        /// <summary>
        /// Eingebundene Methode das Webpush-Abonement eines Geräts zu prüfen
        /// </summary>
        public static bool checkSubscriptionEx(ClassUser user, string subscription, string IDDevice)
        {
            // Both values go through ModulDatenbank.sqlStringKonstEx before being placed in the
            // filter; rows with system_delete_at set are excluded.
            var selStatement = $"IDUser={ModulDatenbank.sqlStringKonstEx(user.actID)} AND IDDevice={ModulDatenbank.sqlStringKonstEx(IDDevice)} AND system_delete_at is null";
            var record = user.actDatenordner.actDb.loadRecordSel("APIDevices", selStatement, "system_id, subscription");
            // A missing device row is an error here, not a false result.
            if (record == null)
                throw new InvalidOperationException("Erwarte Geräte-Definition");
            // Plain string equality between the stored subscription JSON and the one supplied by
            // the caller.
            return (string)record.getValue("subscription") == subscription;
        }

        /// <summary>
        /// Eingebundene Methode zu Webpush anmelden
        /// </summary>
        public static void subscribeEx(ClassUser user, string subscription, string IDDevice)
        {
            var selStatement = $"IDUser={ModulDatenbank.sqlStringKonstEx(user.actID)} AND IDDevice={ModulDatenbank.sqlStringKonstEx(IDDevice)} AND system_delete_at is null";
            // Only system_id is loaded. setValue then adds the subscription column, and save
            // writes the row back to APIDevices.
            var record = user.actDatenordner.actDb.loadRecordSel("APIDevices", selStatement, "system_id");
            if (record == null)
                throw new InvalidOperationException("Erwarte Geräte-Definition");
            record.setValue("subscription", subscription);
            record.save(user.actDatenordner.actDb, "APIDevices");
        }

        /// <summary>
        /// Eingebundene Methode: Webpush abmelden
        /// </summary>
        public static void unsubscribeEx(ClassUser user, string subscription)
        {
            // Matches on the subscription text itself, regardless of user or device.
            var selStatement = $"subscription = {ModulDatenbank.sqlStringKonstEx(subscription)} AND system_delete_at is null";
            var record = user.actDatenordner.actDb.loadRecordSel("APIDevices", selStatement, "system_id, subscription");
            // Without a matching row nothing happens. A matching row gets an empty string, not
            // null.
            record?.setValue("subscription", "");
            record?.save(user.actDatenordner.actDb, "APIDevices");
        }

        /// <summary>
        /// Eingebundene Methode Webpushnachricht versenden
        /// </summary>
        public static void sendPushNotificationEx(ClassUser user, string IDAdresse, string message, string title, string externURL)
        {
            var selStatement = $"idadresse={ModulDatenbank.sqlStringKonstEx(IDAdresse)} AND system_delete_at is null";
            var records = user.actDatenordner.actDb.loadRecords("APIGroups", selStatement, "*");
            // An unknown or deleted address returns quietly without sending anything.
            if (records == null || records.Count == 0) return;
            ClassDbRecord record = null;
            // With several group rows, the first one whose system_id does not start with "pin" is
            // chosen.
            if (records.Count == 1)
                record = records[0];
            else
                record = records.Where(r => !ModulDatentypen.nzStr(r.getValue("system_id")).StartsWith("pin")).ToList()[0];
            // The chosen group's system_id serves as the IDUser for the device query.
            selStatement = $"IDUser={ModulDatenbank.sqlStringKonstEx(ModulDatentypen.nzStr(record.getValue("system_id")))} AND system_delete_at is null AND not subscription is null";
            user.actDatenordner.actDb.loadRecords("APIDevices", selStatement, "system_id,subscription").ForEach(device =>
            {
                var sub = ModulDatentypen.nzStr(device.getValue("subscription"));
                // A false result means the push service reported the subscription as gone, so it
                // is cleared on that device row.
                if (!sendNotification(sub, title, message, externURL))
                {
                    device.setValue("subscription", "");
                    device.save(user.actDatenordner.actDb, "APIDevices");
                }
            });
        }

        /// <summary>
        /// intern genutzte Methoden: WebPushNachricht versenden
        /// </summary>
        /// <returns>true: ok, false: Subscriber nicht mehr vorhanden</returns>
        private static bool sendNotification(string jsonSubscription, string titel, string message, string serviceURL)
        {
            // Expects the browser subscription JSON: an endpoint plus keys.p256dh and keys.auth.
            dynamic subscription = JsonConvert.DeserializeObject(jsonSubscription);
            string pushEndpoint = subscription.endpoint;
            string pushP256DH = subscription.keys.p256dh;
            string pushAuth = subscription.keys.auth;

            string subject = "mailto:push-sender@mail.example";

            // The VAPID subject is a mailto value, as the VAPID scheme requires.
            PushSubscription pushSubscription = new PushSubscription(pushEndpoint, pushP256DH, pushAuth);
            VapidDetails vapidDetails = new VapidDetails(subject, publicKey, privateKey);

            WebPushClient webPushClient = new WebPushClient();
            try
            {
                // Generate push payload
                var options = new Dictionary<string, object>
                {
                    ["vapidDetails"] = vapidDetails,

                    // Cache the push notification on the push server for up to 4 weeks
                    // An undelivered message becomes obsolete once the user has been offline for 4 weeks.
                    // For most cases, this is a good value to start with.
                    ["TTL"] = 2_419_200,
                };
                // Serialized as JSON and sent as the message body.
                var payload = new Dictionary<string, string>()
                {
                    ["title"] = titel,
                    ["nachricht"] = message,
                    ["serviceURL"] = serviceURL,
                };

                // Send push message
                webPushClient.SendNotification(pushSubscription, JsonConvert.SerializeObject(payload), options);
            }
            catch (WebPushException exception)
            {
                // Subscription expired
                switch (exception.StatusCode)
                {
                    // Only Forbidden and Gone lead to false. Other WebPushException status codes
                    // are swallowed and return true, while exceptions of other types propagate to
                    // the caller.
                    case System.Net.HttpStatusCode.Forbidden:
                    case System.Net.HttpStatusCode.Gone:
                        return false;
                }
            }
            return true;
        }

        #endregion
    }
}
