/*
 * Holds one directory object as read over LDAP, with its identifiers, names, description,
 * category, timestamps, phone, enabled state, and nested groups and OUs.
 */
using System;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class LdapResponseDto
	{
		public Guid ObjectGUID { get; set; }
		public string ObjectSid { get; set; }
		public string SamAccountName { get; set; }
		public string Name { get; set; }
		public string DistinguishedName { get; set; }
		public string Description { get; set; }
		public string UserPrincipalName { get; set; }
		public string ObjectCategory { get; set; }
		/// <summary>
		/// The three timestamps are nullable and may stay null when no value is set.
		/// </summary>
		public DateTime? LastLogonTimestamp { get; set; }
		public DateTime? LastLogon { get; set; }
		public DateTime? PwdLastSet { get; set; }
		public string Phone { get; set; }
		public bool IsADEnabled { get; set; }
        /// <summary>
        /// Neither nested list has an initializer, so both start null.
        /// </summary>
        public List<ADDto> NestedGroups { get; set; }
        public List<ADDto> NestedOUs { get; set; }
    }
}
