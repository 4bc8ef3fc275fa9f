// The helpers of this part were written without using lines; these supply them.
global using System.Reflection;
global using System.Diagnostics;
global using System.DirectoryServices;
global using System.DirectoryServices.ActiveDirectory;
global using System.DirectoryServices.AccountManagement;
global using System.Security.Principal;
global using System.Data;
global using Microsoft.Data.SqlClient;
global using SessionLimit.Model.DTOs.WebApiPrivate;
global using SessionLimit.Model.DTOs.Web.Authentication.Request;
global using SessionLimit.Model.DTOs.Agent.Request;
global using SessionLimit.Model.Enums;
global using SessionLimit.Model.Items;
global using SessionLimit.Web.Common.Constants;
global using SessionLimit.Web.Common.Extensions;
global using SessionLimit.Web.Common.Helpers;
