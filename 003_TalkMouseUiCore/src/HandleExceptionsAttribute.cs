/*
 * A PostSharp aspect that ends the program on the first exception reaching a method it marks. It
 * logs the error, shows it in a message box and exits with code 1.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Serialization;

namespace TalkMouseUiCore
{
    [PSerializable]
    public class HandleExceptionsAttribute : OnExceptionAspect
    {
        private static bool isHandlingError = false;

        public override void OnException(MethodExecutionArgs args)
        {
            // The static flag makes any later exception return at once while the first one is
            // being handled.
            if (isHandlingError) { return; }
            isHandlingError = true;

            ErrorHelper.HandleGeneralError(args.Exception);
            MessageHelper.ShowError($"予期しないエラー発生しました：{args.Exception.Message}\n\nトークマウスは閉じます。", "トークマウス");
            Environment.Exit(1);
        }
    }
}
