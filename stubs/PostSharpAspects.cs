// 代役: PostSharp（アスペクト織り込みツール）。NuGet で配布されておらず、この環境で動く織り込み器もないため、
// コアが参照する型だけを置く。何も織り込まれないので、App が DispatcherUnhandledException から OnException を呼ぶ。
namespace PostSharp.Aspects
{
    /// <summary>
    /// 例外発生時に呼ばれるアスペクトの基底。代役では App が呼ぶ。
    /// </summary>
    public abstract class OnExceptionAspect : Attribute
    {
        public virtual void OnException(MethodExecutionArgs args)
        {
        }
    }

    /// <summary>
    /// アスペクトに渡されるメソッド実行情報。
    /// </summary>
    public class MethodExecutionArgs
    {
        public Exception Exception { get; set; }

        public MethodExecutionArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}

namespace PostSharp.Serialization
{
    /// <summary>
    /// アスペクトを直列化可能とする印。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PSerializableAttribute : Attribute
    {
    }
}

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// ログ出力のアスペクト。AttributeExclude で対象から外す。
    /// </summary>
    public class LogAttribute : Attribute
    {
        public bool AttributeExclude { get; set; }
    }
}
