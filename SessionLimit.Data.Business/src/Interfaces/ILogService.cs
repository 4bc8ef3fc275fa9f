/*
 * Declares one asynchronous method that writes a syslog entry for a SysEventLogChildEnum scope
 * from a SendSyslogMessageDto, with an optional extra message.
 */
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Enums;
using System.Transactions;
using SessionLimit.Model.DTOs.Agent.Request;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ILogService
    {
        Task<ResultItem> AddSyslog(SysEventLogChildEnum scopeType, SendSyslogMessageDto pSendSyslogMessageDto, string additionalMessage = "");
    }
}
