// Stand-in for CerebellumRestLib (task server client): the signed-in user and user locations.
using System;
using System.Collections.Generic;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;

namespace CerebellumRestLib.Models
{
    /// <summary>The signed-in user, as the client keeps it for the session.</summary>
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string Token { get; set; }
        public Uri Uri { get; set; }
        public UserRole Role { get; set; }
        public int? DepartamentId { get; set; }
        public List<int> WorkgroupIds { get; set; } = new();
        public List<Cluster> AvailableClusters { get; set; } = new();
        public List<Tag> Tags { get; set; } = new();
        public UserType UserType { get; set; }
        public double[] MapExtent { get; set; }
        public long? AvatarUpdateDate { get; set; }
        public UserInfo UserInfo { get; set; }
    }
}

namespace CerebellumRestLib.Models.JSON.Entities.UserLocation
{
    public class UserTrackPoint
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        /// <summary>Unix seconds.</summary>
        public long Date { get; set; }
        public string Address { get; set; }
        public double Distance { get; set; }
        public bool Control { get; set; }
    }
}
