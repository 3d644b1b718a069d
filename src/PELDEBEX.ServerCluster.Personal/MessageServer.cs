/*
 * Creates the message queues and starts the message processor from the Spring context. Start has
 * to run first: it stores the context that CheckMessageQueues reads, and it saves the processor
 * that Stop uses. CheckMessageQueues creates five queues named in appSettings and copies each name
 * into a shared Constants field. SendMessage looks the processor up again on every call.
 */
using System;
using System.Configuration;
using Microsoft.Extensions.Logging;
using Spring;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal
{
    public class MessageServer
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(MessageServer));

        /// <summary>
        /// Set by Start and read by CheckMessageQueues.
        /// </summary>
        Spring.Context.IApplicationContext _context;
        private PELDEBEXMessageServer _messageProcessor;


        public void Start()
        {
            _context = ContextRegistry.GetContext();
            try
            {
                CheckMessageQueues();
            }
            catch (Exception ex)
            {
                // CheckMessageQueues already logs and wraps its error, so Start throws an
                // ApplicationException on a queue failure either way.
                throw new ApplicationException(ex.Message, ex);
            }
            
            try
            {
                _messageProcessor = (PELDEBEXMessageServer)_context.GetObject("MessageProcessor");
                _messageProcessor.Start();
            }
            catch
            {
                // The original exception is neither attached nor logged here. The message tells
                // the user to check that the server's machine name and SPN match the connection
                // string.
                throw new ApplicationException("消息服务启动失败:请确认服务端的计算机名和SPN是否和连接字符串一致,如果不一致重启计算机");
            }
        }

        private void CheckMessageQueues()
        {
            try
            {
                var messageQueueFactory = (IMessageQueueFactory)_context.GetObject("MessageQueueFactory");
                ////保证 服务端的消息队列存在
                var messageQueueName = ConfigurationManager.AppSettings["Message_To_AppSource"];
                // A missing appSettings key gives null, and that null is passed to SafeCreate and
                // stored in Constants unchanged.
                messageQueueFactory.SafeCreate(messageQueueName);
                Constants.ToAppTcpMsmqName = messageQueueName;
                ////保证 服务端的消息队列存在
                messageQueueName = ConfigurationManager.AppSettings["App_To_Server"];
                messageQueueFactory.SafeCreate(messageQueueName);
                Constants.ToAppHttpMsmqName = messageQueueName;
                ////保证 服务端的消息队列存在
                messageQueueName = ConfigurationManager.AppSettings["Failed_To_AppSource"];
                messageQueueFactory.SafeCreate(messageQueueName);
                Constants.FailedToAppMsmqName = messageQueueName;
                ////保证 服务端的消息队列存在
                messageQueueName = ConfigurationManager.AppSettings["Failed_To_Client"];
                messageQueueFactory.SafeCreate(messageQueueName);
                Constants.FailedToClientMsmqName = messageQueueName;
                ////保证 服务端的消息队列存在
                messageQueueName = ConfigurationManager.AppSettings["Message_Normal"];
                messageQueueFactory.SafeCreate(messageQueueName);
                Constants.NormalMsmqName = messageQueueName;
                Logger.LogInformation("CheckMessageQueues");
            }
            catch (Exception err)
            {
                Logger.LogError(err, "检查消息队列时出现异常");
                // Any failure, from the factory lookup, the settings or any queue, is reported as
                // the MSMQ service not being available.
                throw new ApplicationException("请确认本机的MSMQ服务已开通");
            }
        }

        public void Stop()
        {
            _messageProcessor.Stop();
        }

        /// <summary>
        /// Static, so it needs no MessageServer instance; it resolves MessageProcessor from the
        /// context on each call.
        /// </summary>
        public static void SendMessage(MessageEventArgs message)
        {
            ((PELDEBEXMessageServer)ContextRegistry.GetContext().GetObject("MessageProcessor")).SendMessage(message);
        }
    }
}
