/*
 * Request body pairing a new qualification status with a message.
 */
using GarsaLia.Configurations;

namespace DataLayer.Dtos.FileDto
{
    public class UpdateQualificationDto
    {
        public QualificationStatuses status { get; set; }
        public string Message { get; set; }
    }
}
