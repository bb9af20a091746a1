using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// The custom layout sent to the technical panel: { "layout": ... }.
    /// </summary>
    [DataContract(Name = "CustomLayoutStateDto")]
    public class CustomLayoutStateDto<T>
    {
        public CustomLayoutStateDto(T layout)
        {
            Layout = layout;
        }

        [DataMember(Name = "layout")]
        public T Layout { get; set; }
    }
}
