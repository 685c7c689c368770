using System.Text.Json.Serialization;

namespace privizo.WinApp.Entity
{
    /// <summary>
    /// 响应包装对象
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ResponseWrapper<T>
    {
        /// <summary>
        /// 是否有错误
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// 返回信息
        /// </summary>
        public string Msg { get; set; }

        /// <summary>
        /// 返回数据
        /// </summary>
        public T Data { get; set; }

        public int ErrorCode { get; set; }

        public object ExtendData { get; set; }
    }

    /// <summary>
    /// 学案信息对象
    /// </summary>
    public class ExerciseObject
    {
        /// <summary>
        /// 学生Id
        /// </summary>
        public int StudentId { get; set; }


        /// <summary>
        /// 学生姓名
        /// </summary>
        public string StudentName { get; set; }

        /// <summary>
        /// 学案Id
        /// </summary>
        public int ExerciseId { get; set; }

        /// <summary>
        /// 学案编号
        /// </summary>
        public string ExerciseNumber { get; set; }

        /// <summary>
        /// 学案名称
        /// </summary>
        public string ExerciseName { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string Blob { get; set; }
    }
}
