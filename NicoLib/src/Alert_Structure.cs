/*
 * Holds the data types handed to event handlers: AlertInfo for a broadcast that has started and
 * Comment for one chat message. AlertInfo is built from the three ids in an alert and fills the
 * rest lazily. Reading title, description, requestID, thumbnailURL or communityName while its
 * field is null calls GetMore, and that call loads the stream-info reply and sets all five at
 * once. A Comment is built from text and mail for sending, or from a parsed chat element.
 */
using System;
using System.Xml;

namespace NicoLib {
    /// <summary>
    /// アラートの情報
    /// </summary>
    public class AlertInfo : Basic {
        /// <summary>
        /// Fetch state: 0 for an empty instance, 1 once ids are set and the details are not yet
        /// fetched, 2 after GetMore has run. GetMore fetches only at 1, so details are requested at
        /// most once, even when that fetch fails.
        /// </summary>
        public int flag { get; private set; }

        public string broadcastID { get; private set; }
        public string communityID { get; private set; }
        public string userID { get; private set; }

        public string title {
            get {
                // A null field triggers the fetch. After a failed GetMore the field stays null and
                // flag is 2, so later reads return null without a new request.
                if (_title == null) {
                    GetMore();
                }
                return _title;
            }
            private set {
                _title = value;
            }
        }
        public string description {
            get {
                if (_description == null) {
                    GetMore();
                }
                return _description;
            }
            private set {
                _description = value;
            }
        }
        public string requestID {
            get {
                if (_requestID == null) {
                    GetMore();
                }
                return _requestID;
            }
            private set {
                _requestID = value;
            }
        }
        public string thumbnailURL {
            get {
                if (_thumbnailURL == null) {
                    GetMore();
                }
                return _thumbnailURL;
            }
            private set {
                _thumbnailURL = value;
            }

        }
        public string communityName {
            get {
                if (_communityName == null) {
                    GetMore();
                }
                return _communityName;
            }
            private set {
                _communityName = value;
            }
        }

        /// <summary>
        /// Backing fields for the lazy properties; null means the value is not fetched or the fetch
        /// did not supply it.
        /// </summary>
        string _title;
        string _description;
        string _requestID;
        string _thumbnailURL;
        string _communityName;

        public AlertInfo() {
            // Flag 0 stops GetMore from fetching, so the lazy properties of an empty AlertInfo
            // read as null.
            flag = 0;
        }

        public AlertInfo(string broadcastID, string communityID, string userID) {
            flag = 1;
            // The alert carries the bare number, and the lv prefix forms the id used in the
            // stream-info request, e.g. 123 becomes lv123.
            this.broadcastID = "lv" + broadcastID;
            this.communityID = communityID;
            this.userID = userID;
        }

        /// <summary>
        /// 追加情報を取得します
        /// </summary>
        /// <returns></returns>
        public bool GetMore() {
            if (flag != 1)
                return false;

            // Set before the request, so a later call or property read does not fetch again
            // whatever the outcome.
            flag = 2;
            var rawdata = HttpPost("http://live.nicovideo.jp/api/getstreaminfo/" + broadcastID);
            var data = new XmlDocument();
            data.LoadXml(rawdata);
            try {
                // If an element is absent the indexer yields null and InnerText throws. Fields set
                // before that point keep their values, and the rest stay null.
                title = data["getstreaminfo"]["streaminfo"]["title"].InnerText;
                description = data["getstreaminfo"]["streaminfo"]["description"].InnerText;
                requestID = data["getstreaminfo"]["request_id"].InnerText;
                thumbnailURL = data["getstreaminfo"]["communityinfo"]["thumbnail"].InnerText;
                communityName = data["getstreaminfo"]["communityinfo"]["name"].InnerText;
                return true;
            } catch (Exception ex) {
                Console.WriteLine("error - " + ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Liveコメントの情報
    /// </summary>
    public class Comment {
        public string text { get; private set; }

        public bool anonymity { get; private set; }

        /// <summary>
        /// Value of the date attribute parsed as a long, with no unit conversion.
        /// </summary>
        public long date { get; private set; }

        bool _ngflag;
        public bool ngflag {
            get {
                return _ngflag;
            }
            private set {
                _ngflag = value;
            }
        }

        public string mail { get; private set; }

        /// <summary>
        /// Comment number from the no attribute; Live uses it to choose the post-key block.
        /// </summary>
        public int no { get; private set; }

        public int premium { get; private set; }

        public string user_id { get; private set; }

        public Comment() {

        }

        /// <summary>
        /// Used for outgoing comments: it sets only text and mail, which are the Comment values
        /// SendComment places in the chat element.
        /// </summary>
        public Comment(string text, string mail) {
            this.text = text;
            this.mail = mail;
        }

        /// <summary>
        /// Commentの情報に変換
        /// </summary>
        /// <param name="data"></param>
        public Comment(XmlDocument data) {
            // Expects a document whose root is chat. A missing date or no attribute reads as
            // empty, Parse throws, and the catch leaves every field from that point on at its
            // default.
            try {
                text = data["chat"].InnerText;
                // Only the value 1 counts as anonymous; a missing attribute reads as empty and
                // gives false.
                anonymity = data["chat"].GetAttribute("anonymity") == "1";
                date = long.Parse(data["chat"].GetAttribute("date"));
                mail = data["chat"].GetAttribute("mail");
                no = int.Parse(data["chat"].GetAttribute("no"));
                user_id = data["chat"].GetAttribute("user_id");
            } catch (Exception ex) {
                Console.WriteLine("error - " + ex.Message);
            }
        }
    }
}
