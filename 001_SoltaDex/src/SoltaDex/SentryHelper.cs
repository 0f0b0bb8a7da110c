/*
 * Wraps a delegate in a Sentry span, making it a child of the current unfinished span or, when
 * there is none, a new transaction that is set on the scope. The void and Task overloads adapt
 * their delegates to the generic ones. On success the span finishes as Ok. On an exception it
 * finishes with that exception, and the exception is rethrown unchanged.
 */
using Sentry;
using System;
using System.Threading.Tasks;

namespace SoltaDex
{
    // Выполнение кода в span'е Sentry: дочерний span текущего, иначе новая транзакция
    // Running code inside a Sentry span: a child of the current span, else a new transaction
    public static class SentryHelper
    {
        public static void ExecuteInSpan(string name, string operation, Action<ISpan> action)
        {
            // The lambda returns a throwaway true only so the Action fits the Func<ISpan, T>
            // overload.
            ExecuteInSpan(name, operation, span => { action(span); return true; });
        }

        public static Task ExecuteInSpan(string name, string operation, Func<ISpan, Task> action)
        {
            // The awaited action is followed by true, so the Task<bool> overload is used and its
            // result is exposed as a plain Task.
            return ExecuteInSpan(name, operation, async span => { await action(span); return true; });
        }

        public static T ExecuteInSpan<T>(string name, string operation, Func<ISpan, T> func)
        {
            // The span is started before the try block, so a failure in StartSpan itself is not
            // recorded on any span.
            ISpan span = StartSpan(name, operation);
            try
            {
                T result = func(span);
                FinishSpan(span, null);
                return result;
            }
            catch (Exception ex)
            {
                FinishSpan(span, ex);
                // A bare throw keeps the original stack trace after the span is marked as failed.
                throw;
            }
        }

        public static async Task<T> ExecuteInSpan<T>(string name, string operation, Func<ISpan, Task<T>> func)
        {
            ISpan span = StartSpan(name, operation);
            try
            {
                // Because the await sits inside the try block, a faulted task also reaches the
                // catch and finishes the span with its exception.
                T result = await func(span);
                FinishSpan(span, null);
                return result;
            }
            catch (Exception ex)
            {
                FinishSpan(span, ex);
                throw;
            }
        }

        private static ISpan StartSpan(string name, string operation)
        {
            ISpan parent = SentrySdk.GetSpan();
            // A parent that has already finished is ignored, so new work opens its own transaction
            // instead of attaching to closed work.
            if (parent != null && !parent.IsFinished)
            {
                return parent.StartChild(operation, name);
            }

            ITransactionTracer transaction = SentrySdk.StartTransaction(name, operation);
            // Putting the transaction on the scope makes later SentrySdk.GetSpan calls return it,
            // so nested ExecuteInSpan calls become its children.
            SentrySdk.ConfigureScope(scope => scope.Transaction = transaction);
            return transaction;
        }

        // Span, уже завершённый самим кодом, сохраняет свой статус
        // A span that the code has already finished keeps its status
        private static void FinishSpan(ISpan span, Exception ex)
        {
            if (span.IsFinished)
            {
                return;
            }

            if (ex == null)
            {
                span.Finish(SpanStatus.Ok);
            }
            else
            {
                span.Finish(ex);
            }
        }
    }
}
