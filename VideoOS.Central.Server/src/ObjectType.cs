/*
 * Enumerates the kinds of objects the server handles. Each has a fixed integer from 0 to 11 and a
 * GUID string in its Description attribute as its type identifier. DataContract and EnumMember let
 * WCF serialize the members.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
    /// <summary>
    /// Types of objects, each described by its type identifier
    /// </summary>
    [DataContract]
    public enum ObjectType
    {
        /// <summary>
        /// WCF sends these members by name, so renaming one breaks existing clients. The explicit
        /// integers keep stored values stable even if members are reordered.
        /// </summary>
        [EnumMember]
        [Description("b1e26e7d-2d8e-4ad0-93b1-7d19430d0e2c")]
        Camera = 0,

        [EnumMember]
        [Description("fb908a91-c777-4b52-8ebc-b529b44093c4")]
        Hotzone = 1,

        [EnumMember]
        [Description("da39f4ca-20fc-48ab-82cf-8508bbb7e67a")]
        Map = 2,

        [EnumMember]
        [Description("4f844d02-ca9f-4e09-a0c2-f4902a3311b3")]
        Microphone = 3,

        [EnumMember]
        [Description("400fa107-d05b-4351-a41a-87906c4cb010")]
        PTZPreset = 4,

        [EnumMember]
        [Description("9b936e2e-d2f4-4a25-a916-fd3ace512dc9")]
        PTZCamera = 5,

        [EnumMember]
        [Description("24d03365-3ab2-4429-a4e9-190472ae72ae")]
        Server = 6,

        [EnumMember]
        [Description("d813a612-a715-4728-9a1f-dea3c5f2b510")]
        Text = 7,

        [EnumMember]
        [Description("0227e646-971c-44e0-9a1e-627b08abe8c6")]
        Event = 8,

        [EnumMember]
        [Description("42ac21f4-40dd-4d9a-b2b7-a189e79be1cb")]
        Output = 9,

        [EnumMember]
        [Description("2453bc00-4d50-43c0-bf22-9f9eddd49e28")]
        Speaker = 10,

        [EnumMember]
        [Description("00000000-0000-0000-0000-000000000000")]
        Unknown = 11
    }
}
